/*
 * Starts and stops Windows services by name on the local machine through ServiceController, and
 * reads a service's display name. Before acting, StopService and StartService read the service's
 * start mode through WMI and skip disabled services. Otherwise they issue the command and wait up
 * to 300 seconds for the target state. Both then record the names of services that depend on the
 * target in an instance field, which callers read through CurrentDependentServices after the call,
 * so it reflects only the latest successful call. Failures are traced under one category and
 * returned as an empty string or false rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;

namespace MESwitchBoard
{
    /// <summary>
    /// Helper class: handles the services
    /// </summary>
    public class ServicesHelper
    {
        /// <summary>
        /// Category passed to every Trace.WriteLine here so this class's messages can be filtered
        /// together.
        /// </summary>
        private const string CATEGORY = "MESwitchBoard";

        /// <summary>
        /// Equals the five entries of m_saMEServices; ME_SVCS_TOTAL reports this constant rather
        /// than the array's length, so the two must change together.
        /// </summary>
        private const byte TotalMEServices = 5;

        /// <summary>
        /// Indexes of ExchServices: IISAdmin runs the SMTP sinks of the servers before Exchange
        /// 2007, MSExchangeTransport the transport agents of the later ones.
        /// </summary>
        public enum ExchServiceEntries
        {
            /// <summary>
            /// Index 0 of ExchServices, which holds IISAdmin.
            /// </summary>
            E2K3 = 0,
            /// <summary>
            /// Index 1 of ExchServices, which holds MSExchangeTransport.
            /// </summary>
            E55 = 1
        }

        #region Properties
        /// <summary>
        /// Service names in a fixed order, so indexes 0 to ME_SVCS_TOTAL - 1 cover all of them.
        /// </summary>
        private string[] m_saMEServices = new string[] { "LANDETRO MailEssentials Legacy Attendant Service",
                                                         "Gfiasmlhost",
                                                         "LANDETROScanS",
                                                         "GFIMETRXSVC",
                                                         "LANDETRO POP2Exchange"
                                                        };

        /// <summary>
        /// Static, so every instance shares one array; the ExchServices getter returns this array
        /// itself, so element changes made through it affect all instances.
        /// </summary>
        private static string [] m_saExchServices = new string[] { "IISAdmin", "MSExchangeTransport" };

        /// <summary>
        /// Names of the services that depend on the last service passed to StopService or
        /// StartService; null when it has none or is disabled, and left unchanged when a call
        /// throws.
        /// </summary>
        private string [] m_saCurrentDependentServices;

        /// <summary>
        /// Gets total MailEssentials service count
        /// </summary>
        public byte ME_SVCS_TOTAL
        {
            get
            {
                return TotalMEServices;
            }
        }

        public string[] MEServices
        {
            get
            {
                return m_saMEServices;
            }
        }

        public string[] ExchServices
        {
            get
            {
                return m_saExchServices;
            }
        }

        public string[] CurrentDependentServices
        {
            get
            {
                return m_saCurrentDependentServices;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the service display name
        /// </summary>
        /// <param name="sServiceName">The service name</param>
        /// <returns>The display name of the service</returns>
        public string GetServiceDisplayName(string sServiceName)
        {
            // Declared outside the try so the catch can close a controller created before the
            // failure.
            ServiceController sc = null;
            try
            {
                sc = new ServiceController();
                sc.ServiceName = sServiceName;
                // Reading DisplayName makes the controller query the local service manager; an
                // unknown name throws here and the method returns an empty string instead.
                string sDisplayName = sc.DisplayName;
                sc.Close();
                return sDisplayName;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                if (sc != null)
                {
                    sc.Close();
                }
                return "";
            }
        }

        public bool StopService(string sServiceName)
        {
            ServiceController sc = null;
            try
            {
                Trace.WriteLine("Requesting to stop service: " + sServiceName, CATEGORY);
                sc = new ServiceController();
                sc.ServiceName = sServiceName;
                // Only a Running service is stopped; any other status, including pending states,
                // is logged as already stopped and skips the stop.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    // WMI object path to the service's Win32_Service instance, whose StartMode
                    // property holds values such as Disabled.
                    string objPath = String.Format("Win32_Service.Name='{0}'", sServiceName);
                    ManagementPath path = new ManagementPath(objPath);
                    ManagementObject service = new ManagementObject(path);
                    string mode = Convert.ToString(service["StartMode"]);
                    // A disabled service is reported as success without being stopped, and the
                    // dependent list is cleared.
                    if (mode.Equals("disabled", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Trace.WriteLine("Service is disabled: cannot be stopped!", CATEGORY);
                        m_saCurrentDependentServices = null;
                        sc.Close();
                        return true;
                    }
                    Trace.WriteLine("Stopping service: " + sServiceName, CATEGORY);
                    sc.Stop();
                    // Blocks for up to 300 seconds; if the service has not stopped by then, a
                    // timeout exception reaches the catch and the method returns false.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 300));
                    Trace.WriteLine("Service successfully stopped: " + sServiceName, CATEGORY);
                }
                else
                {
                    Trace.WriteLine("Service already stopped: " + sServiceName, CATEGORY);
                }

                // Dependents are gathered whether or not a stop was issued.
                if (sc.DependentServices.Length > 0)
                {
                    // Sized to the dependent count and filled in the order the controller lists
                    // them; for example, two dependents give a two-element array.
                    m_saCurrentDependentServices = new string[sc.DependentServices.Length];
                    int i = 0;
                    foreach (ServiceController dependentService in sc.DependentServices)
                    {
                        Trace.WriteLine(String.Format("Service <{0}> is dependent on <{1}>", dependentService.ServiceName, sServiceName), CATEGORY);
                        m_saCurrentDependentServices[i++] = dependentService.ServiceName;
                    }
                }
                else
                {
                    m_saCurrentDependentServices = null;
                }
                sc.Close();
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                if (sc != null)
                {
                    sc.Close();
                }
                // Any failure, including an unknown service name or a timeout, ends here with
                // false.
                return false;
            }
        }

        public bool StartService(string sServiceName)
        {
            ServiceController sc = null;
            try
            {
                Trace.WriteLine("Requesting to start service: " + sServiceName, CATEGORY);
                sc = new ServiceController();
                sc.ServiceName = sServiceName;
                // Mirrors StopService: only a Stopped service is started, and other states such as
                // StartPending count as already started.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    string objPath = String.Format("Win32_Service.Name='{0}'", sServiceName);
                    ManagementPath path = new ManagementPath(objPath);
                    ManagementObject service = new ManagementObject(path);
                    string mode = Convert.ToString(service["StartMode"]);
                    if (mode.Equals("disabled", StringComparison.CurrentCultureIgnoreCase))
                    {
                        Trace.WriteLine("Service is disabled: cannot be started!", CATEGORY);
                        m_saCurrentDependentServices = null;
                        sc.Close();
                        // As in StopService, a disabled service returns true without being
                        // started.
                        return true;
                    }
                    Trace.WriteLine("Starting service: " + sServiceName, CATEGORY);
                    sc.Start();
                    // Waits up to 300 seconds for Running; a timeout exception leads to false.
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 300));
                    Trace.WriteLine("Service successfully started: " + sServiceName, CATEGORY);
                }
                else
                {
                    Trace.WriteLine("Service already started: " + sServiceName, CATEGORY);
                }

                // Records the dependents of this service the same way StopService does, replacing
                // the previous list.
                if (sc.DependentServices.Length > 0)
                {
                    m_saCurrentDependentServices = new string[sc.DependentServices.Length];
                    int i = 0;
                    foreach (ServiceController dependentService in sc.DependentServices)
                    {
                        Trace.WriteLine(String.Format("Service <{0}> is dependent on <{1}>", dependentService.ServiceName, sServiceName), CATEGORY);
                        m_saCurrentDependentServices[i++] = dependentService.ServiceName;
                    }
                }
                else
                {
                    m_saCurrentDependentServices = null;
                }
                sc.Close();
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                if (sc != null)
                {
                    sc.Close();
                }
                return false;
            }
        }

        #endregion
    }
}
