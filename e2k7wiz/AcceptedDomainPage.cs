/*
 * Keeps the list of accepted mail domains held in the shared GlobalData and, for some Exchange
 * modes, works out perimeter IP addresses by resolving each domain's MX hosts to A records. Each
 * time the page is shown, the list box is refilled from AcceptedDomains, and when ModExch is 1 or
 * 2 PerimeterIPList is rebuilt through ResolveDomains, which calls ResolvePerimeter for each
 * domain. Adding a domain through the AddDomain dialog updates both the dictionary and the list
 * box, and can merge that domain's IPs into PerimeterIPList. Next hands AcceptedDomains to
 * ExchangeSetupHelper.SetAcceptedDomain, and Back picks a page from CleanInstall.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Wizard.UI;
using System.Diagnostics;
using Bdev.Net.Dns;
using System.Collections.Specialized;
using System.Net;
using Exchange2007Setup;

namespace E2007Install
{
    public partial class AcceptedDomainPage : InternalWizardPage
    {
        private const string CATEGORY = "e2k7wizard";
        /// <summary>
        /// The page reads and changes AcceptedDomains and PerimeterIPList through this field, so
        /// its edits reach whatever else uses the same GlobalData.
        /// </summary>
        private GlobalData LocalWizardGlobalData;

        public AcceptedDomainPage(ref GlobalData WizardGlobalData)
        {
            InitializeComponent();
            // Banner texts come from the resource manager carried in the global data.
            wizardBanner1.Title = WizardGlobalData.MyManager.GetString("AccepteddomainsTitle");
            wizardBanner1.Subtitle = WizardGlobalData.MyManager.GetString("AccepteddomainsSubtitle");

            LocalWizardGlobalData = WizardGlobalData;

        }

        private void AcceptedDomainPage_SetActive(object sender, CancelEventArgs e)
        {
             SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
             // The list box is rebuilt from the dictionary rather than kept, so it shows
             // StringDictionary's lowercased keys even for domains that were typed in mixed case.
             listBoxAcceptedDomain.Items.Clear();
             foreach (string domain in LocalWizardGlobalData.AcceptedDomains.Keys)
             {
                 listBoxAcceptedDomain.Items.Add(domain);
             }

             // In other modes PerimeterIPList is left untouched; in these two it is replaced
             // outright, so IPs that belonged to removed domains drop out, at the cost of
             // synchronous DNS lookups every time the page is shown.
             if (LocalWizardGlobalData.ModExch == 1 ||
                LocalWizardGlobalData.ModExch == 2)
                {
                    LocalWizardGlobalData.PerimeterIPList = ResolveDomains(LocalWizardGlobalData.AcceptedDomains);
                }
            // With no selection the Remove button starts disabled.
            listBoxAcceptedDomain.SelectedIndex = -1;
            EnableDisableRemove();

              
             
        }

        private void buttonAddDomain_Click(object sender, EventArgs e)
        {
            AddDomain frm = new AddDomain(LocalWizardGlobalData);

            //important: domains must be case insensitive : emea.fabrikam.com, EMEA.Fabrikam.Com and eMeA.FaBRikAm.cOM are the same domain!


            if (frm.ShowDialog() == DialogResult.OK)
            {
                // StringDictionary keys are case-insensitive, so re-adding "EMEA.Fabrikam.Com"
                // after "emea.fabrikam.com" is silently ignored and the list box gets no
                // duplicate.
                if (!LocalWizardGlobalData.AcceptedDomains.ContainsKey(frm.Domain))
                {
                    LocalWizardGlobalData.AcceptedDomains.Add(frm.Domain, "");
                    listBoxAcceptedDomain.Items.Add(frm.Domain);
                    
                    if (frm.ObtainMXRecord)
                    {
                        // A failed lookup returns an empty dictionary, so the domain is still
                        // accepted, just with no IPs added.
                        StringDictionary MyList= ResolvePerimeter(frm.Domain);

                        foreach (string ip in MyList.Keys)
                        {
                            if (!LocalWizardGlobalData.PerimeterIPList.ContainsKey(ip))
                            {
                                LocalWizardGlobalData.PerimeterIPList.Add(ip, ""); 
                            }

                        }
                    }
                }
            }
        }

        private void listBoxAcceptedDomain_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableDisableRemove();
        }

        private void buttonRemoveDomain_Click(object sender, EventArgs e)
        {
            if (listBoxAcceptedDomain.SelectedIndex == -1)
            {
                return;
            }

            // The list item text is used as the key; the case-insensitive ContainsKey below still
            // matches it to the stored lowercase key.
            string myDomain=listBoxAcceptedDomain.Items[listBoxAcceptedDomain.SelectedIndex].ToString();

            //use this for the upgrade scenario where we did not get passed the info on the Accepted domains
            if (LocalWizardGlobalData.AcceptedDomains.ContainsKey(myDomain))
            {
                LocalWizardGlobalData.AcceptedDomains.Remove(myDomain);
                listBoxAcceptedDomain.Items.Remove(myDomain);
            }

        }

        /// <summary>
        /// Keeps Remove enabled only while an item is selected; called on activation and on every
        /// selection change.
        /// </summary>
        private void EnableDisableRemove()
        {
            if
            (
             listBoxAcceptedDomain.SelectedIndex == -1
            )
            {
                buttonRemoveDomain.Enabled = false;
                return;
            }
            buttonRemoveDomain.Enabled = true;
        }

        private void AcceptedDomainPage_QueryCancel(object sender, CancelEventArgs e)
        {

            // No is the default button, so pressing Enter keeps the wizard open; only Yes lets the
            // cancel go ahead.
            if (DialogResult.Yes == MessageBox.Show(resources.WantToQuit, resources.WizardHeading,
               MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
            {
                e.Cancel = false;
                return;
            }
            e.Cancel = true;
        }

        private void AcceptedDomainPage_WizardBack(object sender, WizardPageEventArgs e)
        {
            //If clean install
            if (LocalWizardGlobalData.CleanInstall )
            {
                e.NewPage = "InternetConnectivityPage";
                return;
            }
            else
            {
                e.NewPage = "WelcomePage";
            }
        }

        /// <summary>
        /// Two-stage lookup: the MX query gives mail host names, then each host gets an A query,
        /// and the host addresses, as text, become the keys. Example: two MX hosts that both
        /// resolve to the same address give a single key.
        /// </summary>
        private StringDictionary ResolvePerimeter( string domain)
        {
            Trace.WriteLine("ResolvePerimeter(" + domain + ")", CATEGORY);
            try
            {
                StringDictionary MyReturnValue = new StringDictionary();
                IPAddress CurrentDNSServer;

                // An unparsable custom server string makes IPAddress.Parse throw, which lands in
                // the catch below.
                if (LocalWizardGlobalData.DNSServerUseDefault)
                {
                    CurrentDNSServer = DNSServerPage.GetDefaultDNSServer();
                }
                else
                {
                    CurrentDNSServer = IPAddress.Parse(LocalWizardGlobalData.DNSServerCustom);
                }

                Request request = new Request();

                request.AddQuestion(new Question(domain, DnsType.MX, DnsClass.IN));
                Response response = Resolver.Lookup(request, CurrentDNSServer);

                if (response != null)
                {
                    foreach (Answer answer in response.Answers)
                    {
                        if (answer.Type == DnsType.MX)
                        {
                            MXRecord rr = (MXRecord)answer.Record;
                            Trace.WriteLine("A1 " + rr.DomainName, CATEGORY);
                            Request myrequest = new Request();

                            myrequest.AddQuestion(new Question(rr.DomainName, DnsType.A, DnsClass.IN));
                            Response myresponse = Resolver.Lookup(myrequest, CurrentDNSServer);

                            if (myresponse != null)
                            {
                                foreach (Answer myanswer in myresponse.Answers)
                                {
                                    if (myanswer.Type == DnsType.A)
                                    {
                                        Trace.WriteLine("MX " + myanswer.Record.ToString(), CATEGORY);
                                        // Deduplicates addresses shared by several MX hosts of the
                                        // same domain.
                                        if (!MyReturnValue.ContainsKey(myanswer.Record.ToString()))
                                        {
                                            MyReturnValue.Add(myanswer.Record.ToString(), "");
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                // Results collected before an exception are not returned; the catch path always
                // yields an empty dictionary.
                return MyReturnValue;
            }
            catch (Exception e)
            {
                Trace.WriteLine("error: ResolvePerimeter exception: " + e.Message, CATEGORY);
                //silently fail
            }
            return new StringDictionary();

        }

        /// <summary>
        /// A failure here is only traced; navigation is not cancelled.
        /// </summary>
        private void AcceptedDomainPage_WizardNext(object sender, WizardPageEventArgs e)
        {
            try
            {
                ExchangeSetupHelper.SetAcceptedDomain(LocalWizardGlobalData.AcceptedDomains);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: AcceptedDomainPage: " + ex.Message, CATEGORY);

            }
        }

        /// <summary>
        /// Builds the union of the perimeter IPs of all given domains, keeping each address once
        /// even when domains share mail hosts.
        /// </summary>
        private StringDictionary ResolveDomains(StringDictionary domains)
        {
            StringDictionary MyReturnValue = new StringDictionary();
            foreach (string domain in domains.Keys)
			{
                StringDictionary MyTempDictionary = ResolvePerimeter(domain);
                foreach (string ip in MyTempDictionary.Keys)
                {
                    if (!MyReturnValue.ContainsKey(ip))
                    {
                        MyReturnValue.Add(ip, "");
                    }
                }
			}

            return MyReturnValue;
        }
    }
}
