/*
 * Wizard page that picks the DNS server setup will use: either the machine's own resolver or an
 * address the user types. The radio buttons enable or disable the address box. On Next the choice
 * is stored in the shared GlobalData and passed to ExchangeSetupHelper.SetDNSServer, and an empty
 * custom address keeps the user on the page. A test button sends one query through the
 * Bdev.Net.Dns resolver to the chosen server and reports the outcome in a message box, and leaving
 * the wizard asks for confirmation first.
 */
using System;
using System.Windows.Forms;
using Wizard.UI;
using Exchange2007Setup;
using System.ComponentModel;
using System.Net;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Bdev.Net.Dns;

namespace E2007Install
{
    public partial class DNSServerPage : Wizard.UI.InternalWizardPage
    {
        const string CATEGORY = "e2k7wizard";
        /// <summary>
        /// Shared wizard state handed in by the constructor; the Next handler records
        /// DNSServerUseDefault and DNSServerCustom here.
        /// </summary>
        GlobalData LocalWizardGlobalData = null;
        
        public DNSServerPage(GlobalData WizardGlobalData)
        {
            Trace.WriteLine ("DNSServerPage::DNSServerPage()", CATEGORY);
            InitializeComponent();
            LocalWizardGlobalData = WizardGlobalData;

            wizardBanner1.Subtitle = resources.DNSSubTitle;
            wizardBanner1.Title = resources.DNSTitle;

            // The designer leaves the use-same button checked, so this starts the address box
            // disabled; it has to run after InitializeComponent, which creates the controls it
            // reads.
            disable_enable_dns_textbox();
        }

        private void DNSServerPage_WizardNext(object sender, WizardPageEventArgs e)
        {
            try
            {
                // The default choice passes an empty address to SetDNSServer. The custom choice
                // stores and passes the typed text as it is, without parsing or trimming, so only
                // an empty box is refused here.
                if (radioButtonDSNUseSame.Checked)
                {
                    LocalWizardGlobalData.DNSServerUseDefault = true;
                    ExchangeSetupHelper.SetDNSServer(true, "");
                }
                else
                {
                    LocalWizardGlobalData.DNSServerUseDefault = false;
                    if (textBoxDNSServer.Text.Length > 0)
                    {
                        LocalWizardGlobalData.DNSServerCustom = textBoxDNSServer.Text;
                        ExchangeSetupHelper.SetDNSServer(false, textBoxDNSServer.Text);
                    }
                    else
                    {
                        MessageBox.Show(resources.DNSSPECIFYSERVER, resources.WizardHeading,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // Cancelling the Next event keeps the wizard on this page so an address
                        // can be entered.
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: failed to set DNS server option" + ex.Message, CATEGORY);
            }

        }
        
        /// <summary>
        /// Walks the interfaces in the order the platform lists them and returns the first IPv4 DNS
        /// server of the first qualifying interface that has one. Interfaces that are down, report
        /// zero speed, or are loopback or tunnel adapters are skipped, and IPv6 DNS entries are
        /// passed over. With no match it returns IPAddress.None, which the test handler checks for.
        /// </summary>
        public static IPAddress GetDefaultDNSServer()
        {
            IPAddress defaultdns = null;
            foreach (NetworkInterface i in NetworkInterface.GetAllNetworkInterfaces())
            {
              //Loop through all physical NICs that are up and transmitting traffic (e.g. exclude VPNs etc.)
              if (i.OperationalStatus == OperationalStatus.Up && i.Speed > 0 && i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
              {
                 //Loop through DNS server addresses returned for this NIC configuration
                 foreach (IPAddress a in i.GetIPProperties().DnsAddresses)
                 {
                    //If this is an IPv4 DNS server mark it as default
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                       defaultdns = a;
                       break; //out of forloop
                    }
                 }
                 // The inner break leaves only the address loop; this check then stops the
                 // interface loop, so a later adapter cannot replace the first match.
                 if (defaultdns != null)
                    break; //out of foreach loop
              } 
            }
            if(defaultdns == null)
               defaultdns = IPAddress.None;
            return defaultdns;
        }

        private void buttonTestDNSServer_Click(object sender, EventArgs e)
        {
            try
            {
                IPAddress DnsServerIPAddress;
                if (radioButtonDSNUseSame.Checked)
                {
                    DnsServerIPAddress = GetDefaultDNSServer();
                }
                else
                {
                    // IPAddress.Parse throws on an empty or malformed entry, and the catch below
                    // then shows the failure message.
                    DnsServerIPAddress = IPAddress.Parse(textBoxDNSServer.Text);
                }
                

               // Handles the case where GetDefaultDNSServer found no IPv4 server, before any query
               // is sent.
               if (DnsServerIPAddress == IPAddress.None)
                {
                    MessageBox.Show(resources.DNSSERVERPAGE_DNSQUERYFAIL, resources.WizardHeading);
                    return;
                }

                Trace.WriteLine("using DNS server: " + DnsServerIPAddress.ToString(), CATEGORY);

                Request req = new Request();                
                // A single DnsType.ANAME, DnsClass.IN question for a fixed host name. Any non-null
                // response counts as success, whatever records it holds.
                req.AddQuestion(new Question("www.vendor.example", DnsType.ANAME, DnsClass.IN));
                Response response = Resolver.Lookup(req, DnsServerIPAddress);
                
                // A null response is reported as failure. An exception from the lookup reaches the
                // catch below and shows the same message.
                if(response == null)
                {
                    Trace.WriteLine ("error: the DNS test failed!", CATEGORY);
                    MessageBox.Show(resources.DNSSERVERPAGE_DNSQUERYFAIL, resources.WizardHeading);
                }
                else
                {
                    Trace.WriteLine("The DNS test completed successfully", CATEGORY);
                    MessageBox.Show(resources.DNSSERVERPAGE_DNSQUERYSUCCESS, resources.WizardHeading, 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);                    
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: exception " + ex.Message, CATEGORY);
                MessageBox.Show(resources.DNSSERVERPAGE_DNSQUERYFAIL, resources.WizardHeading);
            }
        }

        private void radioButtonDSNUseSame_CheckedChanged(object sender, EventArgs e)
        {
            // Radio buttons in the same panel uncheck each other, so this one handler also runs
            // when the alternate button is chosen.
            disable_enable_dns_textbox();
        }

        private void disable_enable_dns_textbox()
        {
            if (radioButtonDSNUseSame.Checked == true)
            {
                textBoxDNSServer.Enabled = false;
            }
            else
            {
                textBoxDNSServer.Enabled = true;
            }
        }

        private void DNSServerPage_SetActive(object sender, CancelEventArgs e)
        {
            this.SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
        }

        private void DNSServerPage_QueryCancel(object sender, CancelEventArgs e)
        {
            // Button2, the No button, is the default, so pressing Enter keeps the wizard open;
            // only an explicit Yes lets it close.
            if (DialogResult.Yes == MessageBox.Show(resources.WantToQuit, resources.WizardHeading,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
                e.Cancel = false;
            else
                e.Cancel = true;
        }
    }
}
