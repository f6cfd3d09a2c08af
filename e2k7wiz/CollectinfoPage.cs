/*
 * A wizard page that, for the E2K7 and E2K10 choices, gathers server settings on a background
 * thread and then moves the wizard on by itself. SetActive clicks Next; WizardNext sees the work
 * unfinished, shows a marquee progress bar, starts GatherInformation on a worker thread and
 * cancels the move. The worker fills the shared GlobalData with the host name, folders, accepted
 * domains and the perimeter IPs found through DNS. It then restores the buttons, marks itself
 * finished and clicks Next again, which now goes through.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Wizard.UI;
using Exchange2007Setup;
using DNS=Bdev.Net.Dns;

namespace E2007Install
{
	/// <summary>
	/// Summary description for CollectinfoPage.
	/// </summary>
	public class CollectinfoPage : Wizard.UI.InternalWizardPage
	{
		private const string CATEGORY = "e2k7wizard";
		private GlobalData LocalWizardGlobalData;
		/// <summary>
		/// Read by WizardNext: false starts a worker and cancels the move, true lets the move
		/// through. SetActive resets it, so each visit to the page gathers again.
		/// </summary>
		private bool WorkerThreadFinished = false;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar progressBar1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The passed wizard data is kept in LocalWizardGlobalData, which every handler and the
		/// worker thread read and write.
		/// </summary>
		public CollectinfoPage(ref GlobalData WizardGlobalData)
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();

			this.wizardBanner1.Title = WizardGlobalData.MyManager.GetString("CollectinfoTitle");
			this.wizardBanner1.Subtitle = WizardGlobalData.MyManager.GetString("CollectinfoSubtitle");

			this.LocalWizardGlobalData = WizardGlobalData;
		}

		/// <summary>
		/// Runs on the background thread started by WizardNext. Any exception is traced and
		/// swallowed, so the buttons are still restored and the wizard still advances with whatever
		/// was collected before the failure.
		/// </summary>
		private void GatherInformation()
		{
			try
			{
				LocalWizardGlobalData.HostDNSName = ExchangeSetupHelper.GetHostDNSName();
				Trace.WriteLine("HostDNSName: " + LocalWizardGlobalData.HostDNSName, CATEGORY);

				// Each gathering run starts the three agent install results from false.
				LocalWizardGlobalData.InstallSubmittedAgentSuccess = false;
				LocalWizardGlobalData.InstallRoutedAgentSuccess = false;
				LocalWizardGlobalData.InstallSmtpAgentSuccess = false;

				ExchangeSetupHelper.SetIsMailboxServer(this.LocalWizardGlobalData.IsMailboxServer);
				ExchangeSetupHelper.SetIsEdgeServer(this.LocalWizardGlobalData.IsEdgeServer);
				ExchangeSetupHelper.SetIsHubTransportServer(this.LocalWizardGlobalData.IsHubTransportServer);
				ExchangeSetupHelper.SetIsUnifiedMessagingServer(this.LocalWizardGlobalData.IsUnifiedMessagingServer);
				ExchangeSetupHelper.SetIsClientAccessServer(this.LocalWizardGlobalData.IsClientAccessServer);
				ExchangeSetupHelper.SetExchangeServer(this.LocalWizardGlobalData.ModExch);

				// Folders are only looked up for edge or hub transport roles; a null folder is
				// traced and not passed to the helper.
				if (LocalWizardGlobalData.IsEdgeServer || LocalWizardGlobalData.IsHubTransportServer)
				{
					LocalWizardGlobalData.SMTPPickupFolder = LocalWizardGlobalData.pIE2kxBase.GetPickupFolder(LocalWizardGlobalData.HostDNSName);
					if (LocalWizardGlobalData.SMTPPickupFolder != null)
					{
						Trace.WriteLine("SMTP Pickup Folder: " + LocalWizardGlobalData.SMTPPickupFolder, CATEGORY);
						ExchangeSetupHelper.SetSMTPPickupFolder(LocalWizardGlobalData.SMTPPickupFolder);
					}
					else
					{
						Trace.WriteLine("SMTP Pickup Folder not set", CATEGORY);
					}

					LocalWizardGlobalData.SMTPReplayFolder = LocalWizardGlobalData.pIE2kxBase.GetReplayFolder(LocalWizardGlobalData.HostDNSName);
					if (LocalWizardGlobalData.SMTPReplayFolder != null)
					{
						Trace.WriteLine("SMTP Replay Folder: " + LocalWizardGlobalData.SMTPReplayFolder, CATEGORY);
						ExchangeSetupHelper.SetSMTPReplayFolder(LocalWizardGlobalData.SMTPReplayFolder);
					}
					else
					{
						Trace.WriteLine("SMTP Replay Folder not set", CATEGORY);
					}
				}

				// Domains go into a fresh dictionary, are resolved to perimeter IPs, then merged
				// with empty values; keys already present are skipped, since StringDictionary.Add
				// throws on a duplicate key, as a repeat visit would cause.
				StringDictionary AcceptedDomains = new StringDictionary();
				LocalWizardGlobalData.pIE2kxBase.GetAcceptedDomain(AcceptedDomains);
				LocalWizardGlobalData.PerimeterIPList = this.ResolveDomains(AcceptedDomains);
				foreach (string s in AcceptedDomains.Keys)
				{
					if (! LocalWizardGlobalData.AcceptedDomains.ContainsKey(s))
						LocalWizardGlobalData.AcceptedDomains.Add(s, "");
				}
			}
			catch (Exception exc)
			{
				Trace.WriteLine("error: GatherInformation: " + exc.Message, CATEGORY); 
			}

			// The buttons and the cursor belong to the UI thread, so they are changed through Invoke.
			this.ParentForm.Invoke(new MethodInvoker(delegate
			{
				this.SetWizardButtons((Wizard.UI.WizardButtons.Next | Wizard.UI.WizardButtons.Back));
				((Wizard.UI.WizardSheet)this.ParentForm).Cursor = Cursors.Arrow;
			}));
			// This must be true before the click below, or WizardNext would start another worker
			// and cancel again.
			this.WorkerThreadFinished = true;

			Wizard.UI.WizardSheet MyWizardSheet = (Wizard.UI.WizardSheet) this.ParentForm;
			// Invoke runs the click on the UI thread; WizardNext then sees the finished flag and
			// the page is left.
			MyWizardSheet.NextButton.Invoke(new MethodInvoker(this.ClickTheNextButton));
		}

		/// <summary>
		/// PerformClick raises WizardNext synchronously, so by the time it returns the worker is
		/// running and the move is cancelled.
		/// </summary>
		private void CollectinfoPage_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if ((this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K7)
			    || (this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K10))
			{
				// Next stays enabled for the click, which a disabled button would not take.
				this.SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
				this.WorkerThreadFinished = false;
				this.ClickTheNextButton();
				// With no buttons the user cannot act until the worker restores Next and Back.
				this.SetWizardButtons(WizardButtons.None);
			}
			else
			{
				// For other versions the domains come from the helper without any DNS lookup and
				// the page is passed at once.
				this.LocalWizardGlobalData.AcceptedDomains = ExchangeSetupHelper.GetAcceptedDomain();
				this.ClickTheNextButton();
			}
		}

		/// <summary>
		/// Used both directly from SetActive and, through Invoke, from the worker thread.
		/// </summary>
		private void ClickTheNextButton()
		{
			Wizard.UI.WizardSheet MyWizardSheet = (Wizard.UI.WizardSheet) this.ParentForm;
			MyWizardSheet.NextButton.PerformClick();
		}

		private void CollectinfoPage_WizardNext(object sender, Wizard.UI.WizardPageEventArgs e)
		{
			// For other versions nothing is done here, so the move always proceeds.
			if ((this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K7)
				|| (this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K10))
			{
				if (false == this.WorkerThreadFinished)
				{
					this.ParentForm.Cursor = Cursors.WaitCursor; 
					this.label1.Visible = true;
					this.progressBar1.Visible = true;
					this.progressBar1.Style = ProgressBarStyle.Marquee;

					Thread thread = new Thread(new ThreadStart(this.GatherInformation));
					thread.IsBackground = true;
					thread.Start();

					// Cancelling keeps the wizard on this page while the worker runs.
					e.Cancel = true;
				}
			}
		}

		private void CollectinfoPage_QueryCancel(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Button2 makes No the default, so pressing Enter keeps the wizard open.
			if (DialogResult.Yes == MessageBox.Show(resources.WantToQuit,
				resources.WizardHeading, MessageBoxButtons.YesNo,
				MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
			{
				e.Cancel = false;
			}
			else
			{
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Unions the addresses of all domains, keyed by IP text with empty values. Two domains
		/// whose MX records name the same host give that host's address once.
		/// </summary>
		private StringDictionary ResolveDomains(System.Collections.Specialized.StringDictionary domains)
		{
			StringDictionary ipAddresses = new StringDictionary();

			foreach (string s in domains.Keys)
			{
				StringDictionary key = ResolvePerimeter(s);
				foreach (string k in key.Keys)
				{
					if (! ipAddresses.ContainsKey(k))
						ipAddresses.Add(k, "");
				}
			}

			return ipAddresses;
		}
	
		/// <summary>
		/// Two-step lookup: the domain's MX records, then an A query for each exchanger host,
		/// keeping only A answers. A null response is skipped. An exception, such as custom server
		/// text that does not parse as an IP, is traced, and the domain adds no addresses.
		/// </summary>
		private StringDictionary ResolvePerimeter(string domain) 
		{
			Trace.WriteLine("ResolvePerimeter(" + domain + ")", CATEGORY);

			try
			{
				StringDictionary PerimeterIPAddresses = new StringDictionary();

				IPAddress DNSServer;
				// The same DNS server, default or custom, is used for both the MX and A queries.
				if (LocalWizardGlobalData.DNSServerUseDefault == true)
				{
					DNSServer = DNSServerPage.GetDefaultDNSServer();
				}
				else
				{
					DNSServer = IPAddress.Parse(LocalWizardGlobalData.DNSServerCustom);
				}

				// Lookup the mail exchangers for that domain
				DNS.Request DNSRequestMX = new DNS.Request(); 
				DNSRequestMX.AddQuestion( new DNS.Question(domain, DNS.DnsType.MX, DNS.DnsClass.IN) ); 
				DNS.Response DNSResponseMX = DNS.Resolver.Lookup(DNSRequestMX, DNSServer); 
			
				if(DNSResponseMX != null)
				{
					foreach(DNS.Answer a in DNSResponseMX.Answers) 
					{
						if (a.Type == DNS.DnsType.MX)
						{
							DNS.MXRecord MXRecord = (DNS.MXRecord) a.Record;
							Trace.WriteLine("A1 " + MXRecord.DomainName, CATEGORY);

							DNS.Request DNSRequestA = new DNS.Request(); 
							DNSRequestA.AddQuestion( new DNS.Question(MXRecord.DomainName, DNS.DnsType.A, DNS.DnsClass.IN) ); 
							DNS.Response DNSResponseA = DNS.Resolver.Lookup(DNSRequestA, DNSServer); 

							if(DNSResponseA != null)
							{
								foreach(DNS.Answer aMX in DNSResponseA.Answers) 
								{
									if (aMX.Type == DNS.DnsType.A)
									{
										Trace.WriteLine("MX " + aMX.Record.ToString(), CATEGORY);
										// One exchanger host can be reached through several MX
										// records, so its address is added only once.
										if (! PerimeterIPAddresses.ContainsKey(aMX.Record.ToString()))
											PerimeterIPAddresses.Add(aMX.Record.ToString(), "");
									}
								}
							}
						}

					}
				}
				
				return PerimeterIPAddresses;
			}
			catch (Exception exc)
			{
				Trace.WriteLine("error: ResolvePerimeter exception: " + exc.Message, CATEGORY); 
 			}

			return new StringDictionary();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer components are released only on explicit disposal, not from a finalizer.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CollectinfoPage));
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.label1);
			this.panel1.Controls.Add(this.progressBar1);
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// progressBar1
			// 
			resources.ApplyResources(this.progressBar1, "progressBar1");
			this.progressBar1.Name = "progressBar1";
			// 
			// CollectinfoPage
			// 
			this.Name = "CollectinfoPage";
			this.QueryCancel += new System.ComponentModel.CancelEventHandler(this.CollectinfoPage_QueryCancel);
			this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.CollectinfoPage_WizardNext);
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.CollectinfoPage_SetActive);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
