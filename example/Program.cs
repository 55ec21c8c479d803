using System;
using SendAsDL;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Example
{
	// Does Outlook's part
	public static class Program
	{
		public static void Main()
		{
			AddinModule.AddinRegister(typeof(AddinModule));
			Outlook.AddressEntries book = new Outlook.AddressEntries();
			Outlook.AddressEntry user = book.Add("Ann");
			Outlook.AddressEntry colleague = book.Add("Bob");
			Outlook.AddressEntry list = book.Add("Team", user, colleague);
			// This must come after AddinRegister, since the constructor loads the add-ins listed
			// in the registry at that moment.
			Outlook._Application outlook = new Outlook._Application(user);

			Outlook.MailItem message = new Outlook.MailItem();
			message.Sender = colleague;
			message.Subject = "Lunch";
			message.Recipients.Add(list);
			message.Send();
			// The original is opened in an inspector before its reply because the tests expect a
			// window reply to stay untouched when the original was not opened first.
			outlook.Inspectors.Add(message);
			Outlook.MailItem answer = message.ReplyAll();
			outlook.Inspectors.Add(answer);
			Print("Window", answer);

			outlook.ActiveExplorer().AddToSelection(message);
			Print("Reading pane", outlook.ActiveExplorer().ReplyAll());
		}

		private static void Print(string where, Outlook.MailItem answer)
		{
			Console.Write(where + ": " + answer.Subject + ", on behalf of " + answer.SentOnBehalfOfName + ", to");
			for (int i = 1; i <= answer.Recipients.Count; i++)
				Console.Write(" " + answer.Recipients[i].Name);
			Console.WriteLine();
		}
	}
}
