// Stand-in for Outlook and its object model: what SendAsDL and Add-in Express use, and the user's few actions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Win32;

namespace Microsoft.Office.Interop.Outlook
{
	// Outlook's objects are COM objects, as Marshal.ReleaseComObject needs: on Mono each class registers its creation
	[ComImport, Guid("4F1D0C2E-7A3B-4E5D-9C6F-1B2A3D4E5F60")]
	public class ComObject
	{
	}

	public class OutlookObject : ComObject
	{
		protected static void Register()
		{
			ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
		}
	}

	public class OutlookList<T> : OutlookObject
	{
		internal List<T> Items { get; set; } = new List<T>();
		public int Count { get { return Items.Count; } }
		public T this[int index] { get { return Items[index - 1]; } }
	}

	public enum OlDisplayType
	{
		olUser,
		olDistList
	}

	public class _Application
	{
		public const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins\";
		private readonly AddressEntry user;
		private readonly Explorer explorer = new Explorer();

		public _Application(AddressEntry user)
		{
			this.user = user;
			using (RegistryKey keys = Registry.CurrentUser.CreateSubKey(AddinsKey))
			{
				foreach (string name in keys.GetSubKeyNames())
				{
					RegistryKey key = keys.OpenSubKey(name);
					if ((int)key.GetValue("LoadBehavior", 0) == 3)
					{
						// Outlook creates an add-in through the COM class that the subkey's ProgID
						// names and also calls OnAddInsUpdate; this stub instead loads the type
						// named in the Class value and calls only OnConnection and
						// OnStartupComplete.
						IDTExtensibility2 addin = (IDTExtensibility2)Activator.CreateInstance(Type.GetType((string)key.GetValue("Class")));
						addin.OnConnection(this);
						addin.OnStartupComplete();
					}
				}
			}
		}

		public Inspectors Inspectors { get; } = new Inspectors();
		public NameSpace Session { get { return new NameSpace { CurrentUser = new Recipient { AddressEntry = user } }; } }

		public Inspector ActiveInspector()
		{
			return Inspectors.Count > 0 ? Inspectors[Inspectors.Count] : null;
		}

		public Explorer ActiveExplorer()
		{
			return explorer;
		}
	}

	public class NameSpace : OutlookObject
	{
		static NameSpace() { Register(); }

		public Recipient CurrentUser { get; internal set; }
	}

	public class AddressEntries : OutlookList<AddressEntry>
	{
		static AddressEntries() { Register(); }

		// a list when it has members
		public AddressEntry Add(string Name, params AddressEntry[] Members)
		{
			AddressEntry entry = new AddressEntry { Book = this, Name = Name, Members = Members };
			Items.Add(entry);
			return entry;
		}
	}

	public class AddressEntry : OutlookObject
	{
		static AddressEntry() { Register(); }

		public string ID { get; } = Guid.NewGuid().ToString("N");
		public string Name { get; internal set; }
		internal AddressEntries Book { get; set; }
		internal AddressEntry[] Members { get; set; }
		public OlDisplayType DisplayType { get { return Members.Length > 0 ? OlDisplayType.olDistList : OlDisplayType.olUser; } }

		public ExchangeUser GetExchangeUser()
		{
			return DisplayType == OlDisplayType.olUser ? new ExchangeUser { ID = ID, Book = Book } : null;
		}
	}

	public class ExchangeUser : OutlookObject
	{
		static ExchangeUser() { Register(); }

		internal string ID { get; set; }
		internal AddressEntries Book { get; set; }

		public AddressEntries GetMemberOfList()
		{
			AddressEntries lists = new AddressEntries();
			lists.Items = Book.Items.Where(list => list.Members.Any(member => member.ID == ID)).ToList();
			return lists;
		}
	}

	public class Recipient : OutlookObject
	{
		static Recipient() { Register(); }

		public AddressEntry AddressEntry { get; internal set; }
		internal List<Recipient> Owner { get; set; }
		public string Name { get { return AddressEntry.Name; } }
		public OlDisplayType DisplayType { get { return AddressEntry.DisplayType; } }

		public void Delete()
		{
			// This removes every recipient that has the same address entry, whereas Outlook's
			// Recipient.Delete removes only this one recipient.
			Owner.RemoveAll(recipient => recipient.AddressEntry == AddressEntry);
		}
	}

	public class Recipients : OutlookList<Recipient>
	{
		static Recipients() { Register(); }

		public Recipient Add(AddressEntry entry)
		{
			Recipient recipient = new Recipient { AddressEntry = entry, Owner = Items };
			Items.Add(recipient);
			return recipient;
		}
	}

	public class PropertyAccessor
	{
		private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

		public object GetProperty(string SchemaName)
		{
			object value;
			if (!properties.TryGetValue(SchemaName, out value))
				throw new COMException("Unknown property " + SchemaName);
			return value;
		}

		public void SetProperty(string SchemaName, object Value)
		{
			properties[SchemaName] = Value;
		}
	}

	public class MailItem : OutlookObject
	{
		static MailItem() { Register(); }

		public string EntryID { get; private set; } = "";
		public bool Sent { get; private set; }
		public string Subject { get; set; }
		public string ConversationTopic { get; private set; }
		public string ConversationIndex { get; private set; }
		public Recipients Recipients { get; } = new Recipients();
		public string SentOnBehalfOfName { get; set; }
		public object SendUsingAccount { get; set; }
		public AddressEntry Sender { get; set; }
		public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

		// the stand-in has one mailbox: what is sent is received there
		public void Send()
		{
			EntryID = Guid.NewGuid().ToString("N");
			Sent = true;
			ConversationTopic = Subject;
			ConversationIndex = Guid.NewGuid().ToString("N");
		}

		public MailItem ReplyAll()
		{
			MailItem reply = new MailItem();
			reply.Subject = "RE: " + Subject;
			reply.ConversationTopic = ConversationTopic;
			reply.ConversationIndex = ConversationIndex + DateTime.UtcNow.Ticks.ToString("x").Substring(5);
			// Outlook's Reply All leaves the current user out of the recipients; this stub copies
			// the sender and every recipient unchanged.
			reply.Recipients.Add(Sender);
			for (int i = 1; i <= Recipients.Count; i++)
				reply.Recipients.Add(Recipients[i].AddressEntry);
			return reply;
		}
	}

	public class Inspector
	{
		public object CurrentItem { get; internal set; }
	}

	public class Inspectors : OutlookList<Inspector>
	{
		static Inspectors() { Register(); }

		public event Action<Inspector> NewInspector;

		public Inspector Add(object Item)
		{
			Inspector inspector = new Inspector { CurrentItem = Item };
			NewInspector?.Invoke(inspector);
			Items.Add(inspector);
			Application.DoEvents();
			return inspector;
		}
	}

	public class Explorer : OutlookObject
	{
		static Explorer() { Register(); }

		public event Action<object> InlineResponse;
		public Selection Selection { get; } = new Selection();

		public void AddToSelection(object Item)
		{
			Selection.Items.Add(Item);
		}

		// the user answers the selected message with Reply All in the reading pane
		public MailItem ReplyAll()
		{
			MailItem reply = ((MailItem)Selection[1]).ReplyAll();
			InlineResponse?.Invoke(reply);
			Application.DoEvents();
			return reply;
		}
	}

	public class Selection : OutlookList<object>
	{
		static Selection() { Register(); }
	}
}
