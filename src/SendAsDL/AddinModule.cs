/*
 * Turns a new reply or forward in Outlook into a message sent on behalf of a distribution list,
 * when the original was addressed to a list the current user belongs to. At startup, the user's
 * list memberships are read once from Exchange into DLAEs. When a new compose inspector opens, it
 * posts a registered window message, and the handler for that message finds another open inspector
 * that shows a sent item with the same conversation topic. Inline replies in the reading pane use
 * the single selected item as the source instead. ModifySenderAndRecipients then picks the list,
 * marks the subject, removes the list from the draft's recipients and sets SentOnBehalfOfName.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AddinExpress.MSO;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace SendAsDL
{
	/// <summary>
	///   Add-in Express Outlook Add-in Module
	/// </summary>
	[Guid("510D27A8-99EB-4D04-A2A7-95784348236D"),
	 ProgId("SendAsDL.AddinModule")]
	public class AddinModule : ADXAddinModule
	{
		private IContainer components;
		private ADXOutlookAppEvents adxOutlookAppEvents1;
		/// <summary>
		/// Message id shared by the NewInspector handler that posts it and the OnSendMessage
		/// handler that recognises it; RegisterWindowMessage returns the same id for the same
		/// string within a session.
		/// </summary>
		private readonly uint uModifyEmailDL = Win32Api.RegisterWindowMessage("ModifyEmail");

		/// <summary>
		/// Lists the current user is a member of, filled once in AddinStartupComplete; it stays
		/// null for non-Exchange users, which makes UserIsMemberOfDL always return false.
		/// </summary>
		private Outlook.AddressEntries DLAEs = null;

		public AddinModule()
		{
			Application.EnableVisualStyles();
			InitializeComponent();
		}

		public override IContainer GetContainer()
		{
			if (components == null)
				components = new Container();
			return components;
		}

		#region Add-in Express automatic code

		// Required by Add-in Express - do not modify
		// the methods within this region

		[System.Runtime.InteropServices.ComRegisterFunction]
		public static void AddinRegister(Type t)
		{
			ADXRegister(t);
		}

		[System.Runtime.InteropServices.ComUnregisterFunction]
		public static void AddinUnregister(Type t)
		{
			ADXUnregister(t);
		}

		public override void UninstallControls()
		{
			base.UninstallControls();
		}

		/// <summary>
		///   Must be public
		/// </summary>
		public static AddinModule CurrentInstance
		{
			get { return ADXAddinModule.CurrentInstance as AddinModule; }
		}

		public Outlook._Application OutlookApp
		{
			get { return base.HostApplication as Outlook._Application; }
		}
		#endregion

		/// <summary>
		/// Reacts only to unsaved, unsent mail, meaning new drafts. It does no work itself but
		/// posts uModifyEmailDL; the handler then finds the draft through ActiveInspector rather
		/// than this inspector argument.
		/// </summary>
		private void AdxOutlookAppEvents1_NewInspector(object sender, object inspector, string folderName)
		{
			Outlook.Inspector olInspector = (Outlook.Inspector)inspector;

			if (olInspector != null)
			{
				var currentItem = olInspector.CurrentItem;

				Outlook.MailItem oMailItem = currentItem as Outlook.MailItem;
				if (oMailItem != null)
				{
					if (string.IsNullOrEmpty(oMailItem.EntryID) && !oMailItem.Sent)
					{
						SendMessage((int)uModifyEmailDL);
					}
				}
			}
		}

		private void AddinModule_OnSendMessage(object sender, ADXSendMessageEventArgs e)
		{
			if ((uint)e.Message == uModifyEmailDL)
			{
				Outlook.Inspector olInspector = OutlookApp.ActiveInspector();

				if (olInspector != null)
				{
					var currentItem = olInspector.CurrentItem;

					Outlook.MailItem oMI = currentItem as Outlook.MailItem;
					if (oMI != null)
					{
						string sConversationIndex = oMI.ConversationIndex;
						// Only drafts whose trimmed ConversationIndex is longer than 10 characters
						// go on; an empty or short index skips all further work.
						bool bConversationIndex = !string.IsNullOrEmpty(sConversationIndex) && (sConversationIndex.Trim().Length > 10);
						if (bConversationIndex)
						{
							Outlook.Inspectors olInspectors = OutlookApp.Inspectors;
							if (olInspectors != null)
							{
								// The draft's own inspector is counted, so at least one other
								// inspector must be open for a source item to exist.
								if (olInspectors.Count > 1)
								{
									for (int i = 1; i <= olInspectors.Count; i++)
									{
										Outlook.Inspector olInspector2 = olInspectors[i];
										if (olInspector2 != null)
										{
											var currentItem2 = olInspector2.CurrentItem;

											Outlook.MailItem oMailItem = currentItem2 as Outlook.MailItem;
											if (oMailItem != null)
											{
												// The source must be a saved, sent message with a
												// different EntryID but the same ConversationTopic;
												// the first such inspector wins and the loop stops.
												if ((!string.IsNullOrEmpty(oMailItem.EntryID)) &&
													oMailItem.Sent &&
													(oMI.EntryID != oMailItem.EntryID) &&
													(oMI.ConversationTopic == oMailItem.ConversationTopic))
												{
													ModifySenderAndRecipients(oMailItem, oMI);
													break;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		private void AdxOutlookAppEvents1_ExplorerInlineResponse(object sender, object itemObject)
		{
			Outlook.MailItem oMI = itemObject as Outlook.MailItem;
			if (oMI != null)
			{
				if (string.IsNullOrEmpty(oMI.EntryID) && !oMI.Sent)
				{
					Outlook.Explorer olExplorer = OutlookApp.ActiveExplorer();
					if (olExplorer != null)
					{
						Outlook.Selection olSelection = olExplorer.Selection;
						if (olSelection != null)
						{
							// Selection is 1-based; anything other than exactly one selected item
							// leaves no source, and the draft is left unchanged.
							var currentItem = (olSelection.Count == 1) ? olSelection[1] : null;
							Outlook.MailItem oMailItem = currentItem as Outlook.MailItem;
							if (oMailItem != null)
							{
								ModifySenderAndRecipients(oMailItem, oMI);
							
								Marshal.ReleaseComObject(oMailItem);
							}

							Marshal.ReleaseComObject(olSelection);
						}

						Marshal.ReleaseComObject(olExplorer);
					}
				}
			}
		}

		/// <summary>
		/// The first argument is the sent source item and the second is the draft being edited. The
		/// source's recipients are walked from last to first, and the first distribution list the
		/// user belongs to decides the sender; later matches are ignored.
		/// </summary>
		private void ModifySenderAndRecipients(Outlook.MailItem oMI, Outlook.MailItem oMailItem)
		{
			var oPA = oMI.PropertyAccessor;
			bool bOutboxItem = false;

			//Check to see if the message is an OutboxItem
			try
			{
				bOutboxItem = (bool)oPA.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0057000B");
			}
			catch // ignore any exception 
			{
			}

			// If the property cannot be read, the exception is swallowed and the item is treated
			// as not in the Outbox.
			if (!bOutboxItem)
			{
				Outlook.Recipients oRs = oMI.Recipients;
				if (oRs != null)
				{
					if (oRs.Count > 0)
					{
						Outlook.Recipient oRc = null;

						for (int i = oRs.Count; i > 0; i--)
						{
							oRc = oRs[i];
							if (oRc != null)
							{
								if ((oRc.DisplayType == Outlook.OlDisplayType.olDistList) && UserIsMemberOfDL(oRc.AddressEntry))
								{
									string sSubject = oMailItem.Subject;
									// The marker is prefixed only once, so replying again to an
									// already marked subject does not stack prefixes.
									if (!sSubject.Contains("SendAsDL DEMO VERSION"))
									{
										oMailItem.Subject = "SendAsDL DEMO VERSION " + sSubject;
									}

									RemoveSenderFromRecipients(oMailItem, oRc.Name);

									oMailItem.SentOnBehalfOfName = oRc.Name;
									oMailItem.SendUsingAccount = oMailItem.SendUsingAccount;
									break;
								}
							}
						}

						if (oRc != null)
						{
							Marshal.ReleaseComObject(oRc);
						}
					}

					Marshal.ReleaseComObject(oRs);
				}
			}
		}

		/// <summary>
		/// Walks backwards because Delete shifts the indexes of the recipients after the removed
		/// one. Names are compared case-insensitively, and nothing is removed when the draft has
		/// only one recipient, so a draft is never left empty.
		/// </summary>
		private void RemoveSenderFromRecipients(Outlook.MailItem oMailItem, string sSentOnBehalfOfName)
		{
			Outlook.Recipients oRs = oMailItem.Recipients;
			if (oRs != null)
			{
				if (oRs.Count > 1)
				{
					for (int i = oRs.Count; i > 0; i--)
					{
						Outlook.Recipient oRc = oRs[i];
						if (oRc != null)
						{
							if (!string.IsNullOrEmpty(oRc.Name) && (string.Compare(oRc.Name, sSentOnBehalfOfName, true) == 0))
							{
								oRc.Delete();
							}

							Marshal.ReleaseComObject(oRc);
						}
					}
				}

				Marshal.ReleaseComObject(oRs);
			}
		}

		/// <summary>
		/// Compares address entry IDs case-insensitively against each cached membership; entries
		/// that throw when indexed are skipped.
		/// </summary>
		private bool UserIsMemberOfDL(Outlook.AddressEntry DLAE)
		{
			bool bUserIsMemberOfDL = false;
			if (DLAE != null && DLAEs != null)
			{
				Outlook.AddressEntry DLMember = null;

				for (int i = 1; i <= DLAEs.Count; i++)
				{
					DLMember = null;
					try
					{
						DLMember = DLAEs[i];
					}
					catch // ignore any exception
					{ }

					if (DLMember != null)
					{
						if (string.Compare(DLMember.ID, DLAE.ID, true) == 0)
						{
							bUserIsMemberOfDL = true;
							break;
						}
					}
				}

				if (DLMember != null)
				{
					Marshal.ReleaseComObject(DLMember);
				}
			}

			return bUserIsMemberOfDL;
		}

		/// <summary>
		/// Follows session, current user, address entry and Exchange user to fetch the membership
		/// list, releasing each intermediate COM object but keeping the list.
		/// </summary>
		private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
		{
			Outlook.NameSpace oNs = OutlookApp.Session;
			if (oNs != null)
			{
				Outlook.Recipient oUser = oNs.CurrentUser;
				if (oUser != null)
				{
					Outlook.AddressEntry oUserAE = oUser.AddressEntry;
					if (oUserAE != null)
					{
						Outlook.ExchangeUser oExUser = oUserAE.GetExchangeUser();
						if (oExUser != null)
						{
							DLAEs = oExUser.GetMemberOfList();

							Marshal.ReleaseComObject(oExUser);
						}

						Marshal.ReleaseComObject(oUserAE);
					}

					Marshal.ReleaseComObject(oUser);
				}

				Marshal.ReleaseComObject(oNs);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Wires the inspector, inline-response, startup and posted-message handlers that drive the
		/// flow above.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.adxOutlookAppEvents1 = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
			this.adxOutlookAppEvents1.NewInspector += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.AdxOutlookAppEvents1_NewInspector);
			this.adxOutlookAppEvents1.ExplorerInlineResponse += new AddinExpress.MSO.ADXOlExplorerInlineResponse_EventHandler(this.AdxOutlookAppEvents1_ExplorerInlineResponse);
			this.AddinName = "SendAsDL";
			this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
			this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
			this.OnSendMessage += new AddinExpress.MSO.ADXSendMessage_EventHandler(this.AddinModule_OnSendMessage);

		}
	}
}
