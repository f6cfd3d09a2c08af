/*
 * Turns Exchange transport agents on or off from the command line by running one PowerShell cmdlet
 * per agent, each loaded with the Exchange management console file. Main checks the single switch,
 * and MEProcessing_E2K7 reads the install path from the registry through GetExchangeInstallPath.
 * It then calls CreateProcess once for each agent, in array order. CreateProcess blocks until the
 * Exited handler sets the lock-guarded ProcessExited flag, and the first failing agent ends the
 * run with a negative code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace MEProcessing
{
    public class MEProcessingOperations
    {
        /// <summary>
        /// Shared by every instance; it serializes reads and writes of m_bProcessExited between the
        /// polling thread and the thread that raises Exited.
        /// </summary>
        private static object objLock = "MEProcessingLock";
        /// <summary>
        /// Written by Process_Exited and polled by CreateProcess, always through the ProcessExited
        /// property.
        /// </summary>
        private bool m_bProcessExited;
        /// <summary>
        /// Enable is 1 and Disable is 2, so the value minus one is the index into the cmdlets
        /// array: Enable picks 0 ("Enable-TransportAgent") and Disable picks 1
        /// ("Disable-TransportAgent").
        /// </summary>
        internal enum MEProcess
        {
            Enable = 1,
            Disable
        }

        private const string USAGE = "\r\nUsage: MEProc.exe [-enable|-disable]";

        /// <summary>
        /// Exit codes: -1 means a null or blank argument, -2 a wrong argument count and -3 an
        /// unknown switch. Any other value comes from MEProcessing_E2K7.
        /// </summary>
        public static int Main(string[] args)
        {
            if(args == null)
            {
                Console.WriteLine("ERROR: No argument specified in command line!" + USAGE);
                return -1;
            }

            if(args.Length != 1)
            {
                Console.WriteLine("ERROR: Only 1 argument must be specified in command line!" + USAGE);
                return -2;
            }

            // Trimming makes an argument of only spaces empty, so it reaches the final else branch
            // and returns -1 rather than -3.
            string arg = args[0].Trim();
            if(String.IsNullOrEmpty(arg) == false)
            {
                if(arg.Equals("-enable", StringComparison.InvariantCultureIgnoreCase))
                {
                    MEProcessingOperations mepo = new MEProcessingOperations();
                    return mepo.MEProcessing_E2K7(MEProcess.Enable);
                }
                else if(arg.Equals("-disable", StringComparison.InvariantCultureIgnoreCase))
                {
                    MEProcessingOperations mepo = new MEProcessingOperations();
                    return mepo.MEProcessing_E2K7(MEProcess.Disable);
                }
                else
                {
                    Console.WriteLine("ERROR: Specified argument is invalid!" + USAGE);
                    return -3;
                }
            }
            else
            {
                Console.WriteLine("ERROR: No argument specified in command line!" + USAGE);
                return -1;
            }
        }
        
        /// <summary>
        /// Tries the first Setup key and falls back to the second only when the first is absent. It
        /// returns null when neither key exists, when msiinstallpath is missing or empty, or when
        /// the registry access throws.
        /// </summary>
        private string GetExchangeInstallPath()
        {
            try
            {
                RegistryKey rkSetup = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Exchange\v8.0\Setup");
                if(rkSetup == null)
                {
                    rkSetup = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v14\Setup");
                }

                if(rkSetup == null)
                {
                    return null;
                }

                string exchangeInstallPath;
                // The "as string" cast gives null for a value that is not a string, and the
                // disposal closes the key before the result is checked.
                using (rkSetup)
                    exchangeInstallPath = rkSetup.GetValue("msiinstallpath") as string;

                if(String.IsNullOrEmpty(exchangeInstallPath))
                {
                    return null;
                }
                else
                {
                    return exchangeInstallPath;
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns 0 only when every agent's cmdlet exits with code 0. A failed install path lookup
        /// returns -4 and an exception returns -5.
        /// </summary>
        internal int MEProcessing_E2K7(MEProcess meproc)
        {
            try
            {
                string exchangeInstallPath = GetExchangeInstallPath();
                if(String.IsNullOrEmpty(exchangeInstallPath))
                {
                    Console.WriteLine("ERROR: Failed to read Exchange install path!");
                    return -4;
                }

                Console.WriteLine("Exchange install path: " + exchangeInstallPath);

                string fileName = "powershell.exe";
                // The doubled braces become literal braces after formatting. For example,
                // {1}=Disable-TransportAgent and {2}=an agent id give -command "& {
                // Disable-TransportAgent -Identity id -Confirm:$false }".
                string arguments = @"-PSConsoleFile ""{0}"" -command ""& {{ {1} -Identity {2} -Confirm:$false }}""";

                string[] agentIds = { "LandetroAsSmtpAgent", "LandetroAsRtSubmittedAgent", "LandetroAsRtRoutedAgent", "LandetroAsSmtp2Agent" };
                string[] cmdlets = { "Enable-TransportAgent", "Disable-TransportAgent" };

                if(meproc == MEProcess.Enable)
                {
                    Console.WriteLine("Enabling ME processing [E2K7+]...");
                    for(int i = 0; i < agentIds.Length; i++)
                    {
                        // powershell.exe -PSConsoleFile "C:\Program Files\Microsoft\Exchange Server\v14\bin\exshell.psc1" -command "& { Enable-TransportAgent -Identity <AgentId> -Confirm:$false }"

                        if(CreateProcess(fileName, String.Format(arguments, Path.Combine(exchangeInstallPath, @"bin\exshell.psc1"), cmdlets[(int) MEProcessingOperations.MEProcess.Enable - 1], agentIds[i])) == false)
                        {
                            // The code carries the failing agent's index: if the third agent (i=2)
                            // fails, the result is -102. The agents after it are not processed,
                            // and the ones before it stay enabled.
                            return -(100 + i);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Disabling ME processing [E2K7+]...");
                    for(int i = 0; i < agentIds.Length; i++)
                    {
                        // powershell.exe -PSConsoleFile "C:\Program Files\Microsoft\Exchange Server\v14\bin\exshell.psc1" -command "& { Disable-TransportAgent -Identity <AgentId> -Confirm:$false }"

                        if(CreateProcess(fileName, String.Format(arguments, Path.Combine(exchangeInstallPath, @"bin\exshell.psc1"), cmdlets[(int) MEProcessingOperations.MEProcess.Disable - 1], agentIds[i])) == false)
                        {
                            // Same scheme as enabling, offset by 200: if the first agent fails,
                            // the result is -200.
                            return -(200 + i);
                        }
                    }
                }

                return 0;
            }
            catch(Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                return -5;
            }
        }

        /// <summary>
        /// Locks on every get and set because the Exited event is raised on a different thread than
        /// the one that polls.
        /// </summary>
        private bool ProcessExited
        {
            get
            {
                lock(objLock)
                {
                    return m_bProcessExited;
                }
            }

            set
            {
                lock(objLock)
                {
                    m_bProcessExited = value;
                }
            }
        }

        /// <summary>
        /// Starts the process hidden and polls every 150 ms until the Exited handler has run. It
        /// returns true only when the exit code is 0, and false on a nonzero code or an exception.
        /// </summary>
        private bool CreateProcess(string sFileName, string sArguments)
        {
            string expandedEnvArgument = "";

            try
            {
                // The flag is reset before Start; otherwise a true value left from the previous
                // agent would end the wait at once.
                ProcessExited = false;

                using Process oProcess = new Process();
                oProcess.StartInfo.FileName = sFileName;
                // Expands any %NAME% tokens, so the logged arguments match what the process
                // actually received.
                expandedEnvArgument = Environment.ExpandEnvironmentVariables(sArguments);
                oProcess.StartInfo.Arguments = expandedEnvArgument;
                oProcess.StartInfo.CreateNoWindow = true;
                oProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                oProcess.EnableRaisingEvents = true;
                // The handler is attached before Start, and EnableRaisingEvents is set, so that
                // the Exited event is raised for this process.
                oProcess.Exited += new EventHandler(Process_Exited);
                oProcess.Start();
                // wait till the Exited handler has set the flag.
                while(ProcessExited == false)
                    Thread.Sleep(150);

                string sLogString = "Process <{0} {1}> exited with ExitCode [{2}]";

                if(oProcess.ExitCode != 0)
                {
                    sLogString = "Error: " + sLogString;
                }

                Console.WriteLine(String.Format(sLogString, oProcess.StartInfo.FileName, oProcess.StartInfo.Arguments, oProcess.ExitCode));

                if(oProcess.ExitCode != 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch(Exception e)
            {
                // If the exception happens before expansion, expandedEnvArgument is still the
                // empty string, so the log shows no arguments.
                Console.WriteLine(String.Format("Error: {0} <{1} {2}>", e.Message, sFileName, expandedEnvArgument));
                return false;
            }
        }

        /// <summary>
        /// Runs on a thread pool thread when the child exits, which releases the polling loop in
        /// CreateProcess.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e)
        {
            ProcessExited = true;
        }
    }
}
