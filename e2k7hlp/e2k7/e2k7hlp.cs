using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace e2k7
{
    /// <summary>
    /// The Exchange 2007 helper: e2k10hlp's work, with the Exchange cmdlets run in a local
    /// runspace that loads the Exchange management snap-in.
    /// </summary>
    public class e2k7hlp : e2k10hlp, IE2kxBase
    {
        private string m_snapin = "Microsoft.Exchange.Management.PowerShell.Admin";

        public new void SetExchangePSSnapin(string snapin)
        {
            m_snapin = snapin;
        }

        protected override Runspace CreateExchangeRunspace(RunspaceConnectionInfo connectionInfo)
        {
            RunspaceConfiguration configuration = RunspaceConfiguration.Create();
            PSSnapInException warning;
            configuration.AddPSSnapIn(m_snapin, out warning);
            return RunspaceFactory.CreateRunspace(configuration);
        }
    }
}
