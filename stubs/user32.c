/* Stand-in for user32.dll: the RegisterWindowMessageW that SendAsDL imports. */
#include <stdlib.h>
#include <string.h>

static unsigned short *names[0x4000];
static unsigned count;

static int same(const unsigned short *a, const unsigned short *b)
{
	while (*a && *a == *b)
		a++, b++;
	return *a == *b;
}

unsigned RegisterWindowMessageW(const unsigned short *name)
{
	unsigned i;
	size_t size = 2;

	for (i = 0; i < count; i++)
		if (same(names[i], name))
			return 0xC000 + i;
	for (i = 0; name[i]; i++)
		size += 2;
	names[count] = memcpy(malloc(size), name, size);
	return 0xC000 + count++;
}
