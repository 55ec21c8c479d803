// Stand-in for Add-in Express, and for Office's IDTExtensibility2: what SendAsDL and the Outlook stand-in use.
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Extensibility
{
	public interface IDTExtensibility2
	{
		/// <summary>
		/// Office's IDTExtensibility2 has five methods, where OnConnection takes four arguments and
		/// OnStartupComplete takes a ref array; this stub keeps only these two, with the
		/// application as the sole argument.
		/// </summary>
		void OnConnection(object Application);
		void OnStartupComplete();
	}
}

namespace AddinExpress.MSO
{
	public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
	public delegate void ADXSendMessage_EventHandler(object sender, ADXSendMessageEventArgs e);
	public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);
	public delegate void ADXOlExplorerInlineResponse_EventHandler(object sender, object itemObject);

	public enum ADXOfficeHostApp
	{
		ohaOutlook
	}

	public class ADXSendMessageEventArgs : EventArgs
	{
		public int Message { get; set; }
	}

	public class ADXAddinModule : Component, IDTExtensibility2
	{
		private readonly Control window = new Control();

		public ADXAddinModule()
		{
			window.CreateControl();
			CurrentInstance = this;
		}

		public static ADXAddinModule CurrentInstance { get; private set; }
		public object HostApplication { get; private set; }
		public string AddinName { get; set; }
		public ADXOfficeHostApp SupportedApps { get; set; }
		public event ADXEvents_EventHandler AddinStartupComplete;
		public event ADXSendMessage_EventHandler OnSendMessage;

		public virtual IContainer GetContainer()
		{
			return null;
		}

		public virtual void UninstallControls()
		{
		}

		// with no COM class registration here, the key names the class too
		protected static void ADXRegister(Type t)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Outlook._Application.AddinsKey + Marshal.GenerateProgIdForType(t)))
			{
				key.SetValue("LoadBehavior", 3);
				key.SetValue("Class", t.AssemblyQualifiedName);
			}
		}

		protected static void ADXUnregister(Type t)
		{
			Registry.CurrentUser.DeleteSubKeyTree(Outlook._Application.AddinsKey + Marshal.GenerateProgIdForType(t), false);
		}

		// posted to the hidden window: OnSendMessage comes when the host's message loop runs
		public void SendMessage(int message)
		{
			window.BeginInvoke((MethodInvoker)delegate
			{
				OnSendMessage?.Invoke(this, new ADXSendMessageEventArgs { Message = message });
			});
		}

		public void OnConnection(object Application)
		{
			HostApplication = Application;
			foreach (ADXOutlookAppEvents events in GetContainer().Components.OfType<ADXOutlookAppEvents>())
				events.Connect((Outlook._Application)Application);
		}

		public void OnStartupComplete()
		{
			AddinStartupComplete?.Invoke(this, EventArgs.Empty);
		}
	}

	public class ADXOutlookAppEvents : Component
	{
		public ADXOutlookAppEvents(IContainer container)
		{
			container.Add(this);
		}

		public event ADXOlInspector_EventHandler NewInspector;
		public event ADXOlExplorerInlineResponse_EventHandler ExplorerInlineResponse;

		internal void Connect(Outlook._Application application)
		{
			application.Inspectors.NewInspector += inspector => NewInspector?.Invoke(this, inspector, "");
			application.ActiveExplorer().InlineResponse += item => ExplorerInlineResponse?.Invoke(this, item);
		}
	}
}
