using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace SendAsDL.Tests
{
	// one class: the tests share the registry
	public class AddinModuleTests
	{
		private readonly Outlook.AddressEntries book = new Outlook.AddressEntries();
		private readonly Outlook.AddressEntry user, colleague, team;

		/// <summary>
		/// xUnit builds a new instance for each test, so every test registers the add-in again,
		/// even after another test has unregistered it.
		/// </summary>
		public AddinModuleTests()
		{
			user = book.Add("Ann");
			colleague = book.Add("Bob");
			team = book.Add("Team", user, colleague);
			AddinModule.AddinRegister(typeof(AddinModule));
		}

		private Outlook.MailItem Receive(Outlook.AddressEntry list, string subject = "Lunch")
		{
			Outlook.MailItem message = new Outlook.MailItem();
			message.Sender = colleague;
			message.Subject = subject;
			message.Recipients.Add(list);
			message.Send();
			return message;
		}

		private Outlook.MailItem ReplyInWindow(Outlook.MailItem message, bool open = true)
		{
			// Constructing the application here is what loads the registered add-in, so each call
			// connects a new add-in instance to this application's inspectors and explorer.
			Outlook._Application outlook = new Outlook._Application(user);
			if (open)
				outlook.Inspectors.Add(message);
			Outlook.MailItem answer = message.ReplyAll();
			outlook.Inspectors.Add(answer);
			return answer;
		}

		private Outlook.MailItem ReplyInPane(Outlook.MailItem message)
		{
			Outlook.Explorer explorer = new Outlook._Application(user).ActiveExplorer();
			explorer.AddToSelection(message);
			return explorer.ReplyAll();
		}

		private static void AssertOnBehalfOfTeam(Outlook.MailItem answer)
		{
			Assert.Equal("SendAsDL DEMO VERSION RE: Lunch", answer.Subject);
			Assert.Equal("Team", answer.SentOnBehalfOfName);
			Assert.Equal(1, answer.Recipients.Count);
			Assert.Equal("Bob", answer.Recipients[1].Name);
		}

		private static void AssertUntouched(Outlook.MailItem answer)
		{
			Assert.Equal("RE: Lunch", answer.Subject);
			Assert.Null(answer.SentOnBehalfOfName);
			Assert.Equal(2, answer.Recipients.Count);
		}

		[Fact]
		public void RegisteredAddinActsUntilUnregistered()
		{
			AssertOnBehalfOfTeam(ReplyInWindow(Receive(team)));
			AddinModule.AddinUnregister(typeof(AddinModule));
			AssertUntouched(ReplyInWindow(Receive(team)));
		}

		[Fact]
		public void ReplyAllInWindowGoesOnBehalfOfList()
		{
			AssertOnBehalfOfTeam(ReplyInWindow(Receive(team)));
		}

		[Fact]
		public void ReplyAllInReadingPaneGoesOnBehalfOfList()
		{
			AssertOnBehalfOfTeam(ReplyInPane(Receive(team)));
		}

		[Fact]
		public void AnswerIsUntouchedUnlessItCameThroughAListOfTheUser()
		{
			Outlook.MailItem others = Receive(book.Add("Others", colleague));
			Outlook.MailItem toMe = Receive(team);
			// Setting this property to true must keep the add-in out, even though the message came
			// through Team, which Ann belongs to.
			toMe.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0057000B", true);
			AssertUntouched(ReplyInPane(others));
			AssertUntouched(ReplyInPane(toMe));
		}

		[Fact]
		public void SubjectIsMarkedOnce()
		{
			Assert.Equal("RE: SendAsDL DEMO VERSION Lunch", ReplyInPane(Receive(team, "SendAsDL DEMO VERSION Lunch")).Subject);
		}

		[Fact]
		public void AnswerInWindowIsUntouchedWithoutOriginalOpen()
		{
			AssertUntouched(ReplyInWindow(Receive(team), false));
		}
	}
}
