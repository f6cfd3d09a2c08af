/*
 * Drives Exchange management through PowerShell to install and query transport agents, read server
 * roles and transport folders, list accepted domains, manage mailboxes, management scopes and role
 * assignments, and restart the transport service. Exchange cmdlets go through one of the
 * InvokeCommand overloads, which open a fresh remote runspace against the local machine's
 * /PowerShell endpoint for each call and dispose it afterwards. Service control goes through
 * InvokeCommandLocal, which runs in an in-process local runspace instead.
 * SetMailboxUserAccessRight alone uses GetRunspace, whose endpoint is found through Active
 * Directory and cached in a field. Most public methods catch every exception, write it to Trace
 * and return a default value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Management.Automation;
using Microsoft.Win32;
using System.Management.Automation.Runspaces;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Collections;
using System.Diagnostics;

namespace e2k7
{
    /// <summary>
    /// Implements IE2kxBase on top of remote Exchange PowerShell. It holds no state between calls
    /// except the cached endpoint URI that GetRunspace uses, so the public methods can be called in
    /// any order.
    /// </summary>
    public class e2k10hlp : IE2kxBase
    {
        /// <summary>
        /// Trace category passed with most Trace.WriteLine calls, so this class's messages can be
        /// filtered together.
        /// </summary>
        const string CATEGORY = "e2k7wizard";
        /// <summary>
        /// Shell configuration URI that every WSManConnectionInfo here uses, so that remote
        /// sessions load the Exchange cmdlets rather than a plain PowerShell shell.
        /// </summary>
        const string shellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

        /// <summary>The runspace the Exchange cmdlets run in: remote PowerShell for Exchange 2010.</summary>
        protected virtual Runspace CreateExchangeRunspace(RunspaceConnectionInfo connectionInfo)
        {
            return RunspaceFactory.CreateRunspace(connectionInfo);
        }

     

        /// <summary>
        /// Runs a script text in a new remote runspace and returns its output. Unlike the Command
        /// overload, it never inspects pipeLine.Error, so non-terminating cmdlet errors do not
        /// throw. Only terminating errors raised by Open or Invoke reach the caller.
        /// </summary>
        private Collection<PSObject> InvokeCommand(string cmd)
        {

            // The endpoint always uses the local machine name over plain http, so these calls only
            // work when this host serves Exchange remote PowerShell.
            string connectionUri = "http://" + Environment.MachineName + "/PowerShell";

            Trace.WriteLine("Creating connection info: " + connectionUri);

            // A null credential with Kerberos authentication makes the session run under the
            // calling process's own Windows identity.
            PSCredential credential = null;
            

            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(connectionUri), shellUri, credential);
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;

            Trace.WriteLine("Creating runspace...", CATEGORY);

           

            // Goes through the virtual factory, so a subclass that overrides
            // CreateExchangeRunspace changes the runspace for every remote call in the class.
            Runspace runspace = CreateExchangeRunspace(connectionInfo);
            Pipeline pipeLine = null;
            try
            {
                Trace.WriteLine("Info : Invoking Command : " + cmd, CATEGORY);

                runspace.Open();


                Trace.WriteLine("Creating pipeline...", CATEGORY);
                // The whole string is parsed as a script, so cmd may contain a command line with
                // its arguments, such as "Get-AcceptedDomain".
                pipeLine = runspace.CreatePipeline(cmd);


                Collection<PSObject> powerShellOutput = pipeLine.Invoke();
                return powerShellOutput;
            }
            finally
            {
                // Runs even when Open or Invoke throws. pipeLine is still null if Open failed,
                // which is why it is checked before being disposed.
                runspace.Dispose();
                runspace = null;
                if (pipeLine != null)
                {
                    pipeLine.Dispose();
                    pipeLine = null;
                }
            }
        }

        /// <summary>
        /// Same connection setup as the string overload, but runs one prepared Command whose
        /// parameters are bound as values rather than parsed from text. It also turns any error on
        /// the pipeline's error stream into an exception.
        /// </summary>
        private Collection<PSObject> InvokeCommand(Command cmd)
        {

            string connectionUri = "http://" + System.Environment.MachineName + "/PowerShell";

            Trace.WriteLine("Creating connection info: " + connectionUri);

            PSCredential credential = null;


            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(connectionUri), shellUri, credential);
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;

            Trace.WriteLine("Creating runspace...", CATEGORY);

            Runspace runspace = CreateExchangeRunspace(connectionInfo);
            Pipeline pipeLine = null;
            try
            {
                Trace.WriteLine("Info : Invoking Command : " + cmd.CommandText, CATEGORY);

                runspace.Open();


                Trace.WriteLine("Creating pipeline...", CATEGORY);
                pipeLine = runspace.CreatePipeline();
                pipeLine.Commands.Add(cmd);
                Collection<PSObject> powerShellOutput = pipeLine.Invoke();
                // Only the first error is reported. Its text becomes the message of an
                // ApplicationException, which the public callers catch and write to Trace.
                if (pipeLine.Error.Count > 0)
                {
                    Collection<object> error = pipeLine.Error.ReadToEnd();
                    throw new ApplicationException(error[0].ToString());
                }
                return powerShellOutput;
            }
            finally
            {
                runspace.Dispose();
                runspace = null;
                if (pipeLine != null)
                {
                    pipeLine.Dispose();
                    pipeLine = null;
                }
            }
        }


        /// <summary>
        /// Returns true when Get-TransportAgent yields at least one object for the identity. A
        /// failed call, including one where the agent is not found and the cmdlet reports an error,
        /// is caught and gives false.
        /// </summary>
        public bool IsAgentRegistered(string strAgentIdentity)
        {
            Trace.WriteLine("IsAgentRegistered(" + strAgentIdentity + ")", CATEGORY);
            bool bRegistered = false;
            try
            {
                Command command = new Command("Get-TransportAgent");
                command.Parameters.Add("Identity", strAgentIdentity);
                Collection<PSObject> subscribers = InvokeCommand(command);
                // An empty result, or any result at all, decides the answer; the properties of the
                // returned objects are not examined.
                bRegistered = subscribers.Count > 0;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: IsAgentRegistered exception: " + ex.Message, CATEGORY);

            }
            return bRegistered;
        }

        /// <summary>
        /// Runs script text in a local in-process runspace instead of the remote Exchange endpoint.
        /// The start and stop service methods use it, because Start-Service and Stop-Service need
        /// no Exchange session.
        /// </summary>
        private Collection<PSObject> InvokeCommandLocal(string cmd)
        {
            using RunspaceInvoke invoker = new RunspaceInvoke();
           return  invoker.Invoke(cmd);
           
            
        }

        /// <summary>
        /// Local counterpart of the Command overload of InvokeCommand. Errors on the error stream
        /// are not checked, so only terminating errors reach the caller.
        /// </summary>
        private Collection<PSObject> InvokeCommandLocal(Command cmd)
        {
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                using (Pipeline pipeLine = runspace.CreatePipeline())
                {
                    pipeLine.Commands.Add(cmd);
                    return pipeLine.Invoke();
                }
            }
        }

		/// <summary>
		/// Reads the Enabled property of the agents returned for the identity. It gives false when
		/// no agent matches, when the property is absent, or when the call fails.
		/// </summary>
		public bool IsAgentEnabled(string strAgentIdentity)
        {
            bool bEnabled = false;
            try
            {
                Command command = new Command("Get-TransportAgent");
                command.Parameters.Add("Identity", strAgentIdentity);
                Collection<PSObject> subscribers = InvokeCommand(command);

                // If several agents match, the last object with an Enabled property sets the
                // result.
                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["Enabled"];
                    if (info != null)
                    {
                        // The unboxing cast throws InvalidCastException if Value is not a bool.
                        // The catch below absorbs it, leaving bEnabled at its earlier value.
                        bEnabled = (bool)info.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: IsAgentEnabled exception: " + ex.Message, CATEGORY);

            }
            return bEnabled;
		}

        /// <summary>
        /// Same lookup as IsAgentEnabled, but for Priority. 0 is returned both when nothing matches
        /// and when the call fails.
        /// </summary>
        public int GetAgentPriority(string strAgentIdentity)
        {
            int iPriority = 0;
            try
            {
                Command command = new Command("Get-TransportAgent");
                command.Parameters.Add("Identity", strAgentIdentity);
                Collection<PSObject> subscribers = InvokeCommand(command);

                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["Priority"];
                    if (info != null)
                    {
                        iPriority =(int) info.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: GetAgentPriority exception: " + ex.Message, CATEGORY);

            }
            return iPriority;
        }

        /// <summary>
        /// Installs the agent with Install-TransportAgent. Failures are only traced, so callers
        /// such as InstallAgent carry on to the next step either way.
        /// </summary>
        public void RegisterAgent(string strAgentIdentity, string strAssemblyPath, string strAgentFactory)
        {
            try
            {


                // This text is built only for the trace line below. The Command that actually runs
                // passes the same three values as bound parameters.
                string cmd = @"Install-TransportAgent -Name """ + strAgentIdentity + @""""
                                            + @" -AssemblyPath """ + strAssemblyPath + @""""
                                            + @"  -TransportAgentFactory " + strAgentFactory;
                Trace.WriteLine("executing: " + cmd, CATEGORY);

                // Because each value is bound as a parameter, paths or names with spaces or quotes
                // need no escaping here.
                Command command = new Command("Install-TransportAgent");
                command.Parameters.Add("Name", strAgentIdentity);
                command.Parameters.Add("AssemblyPath", strAssemblyPath);
                command.Parameters.Add("TransportAgentFactory", strAgentFactory);
                InvokeCommand(command);

            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: RegisterAgent exception: " + ex.Message, CATEGORY);

            }
        }


        /// <summary>
        /// Removes the agent without a confirmation prompt. The inner catch writes the full
        /// CmdletInvocationException, stack included, through ToString. The outer catch writes only
        /// the Message of any other exception.
        /// </summary>
        public void UnregisterAgent(string strAgentIdentity)
        {
            try
            {
                string cmd = @"Uninstall-TransportAgent -Identity """ + strAgentIdentity  + @""" -Confirm:$false";
                Trace.WriteLine("executing: " + cmd, CATEGORY);
                try
                {
                    Command command = new Command("Uninstall-TransportAgent");
                    command.Parameters.Add("Identity", strAgentIdentity);
                    // Binding Confirm to false suppresses the prompt that a non-interactive remote
                    // pipeline could not answer.
                    command.Parameters.Add("Confirm", false);
                    InvokeCommand(command);
                }
                catch (CmdletInvocationException ex2)
                {
                    Trace.WriteLine("error: CmdletInvocationException: " + ex2.ToString(), CATEGORY);

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: UnregisterAgent exception: " + ex.Message, CATEGORY);

            }
        }

		/// <summary>
		/// Runs Enable-TransportAgent for the identity. Errors, including a missing agent, are
		/// traced and not rethrown.
		/// </summary>
		public void EnableAgent(string strAgentIdentity)
        {
            try
            {
                string cmd = @"Enable-TransportAgent -Identity """ + strAgentIdentity + @"""";
                Trace.WriteLine("executing: " + cmd, CATEGORY);
                Command command = new Command("Enable-TransportAgent");
                command.Parameters.Add("Identity", strAgentIdentity);
                InvokeCommand(command);

            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: EnableAgent exception: " + ex.Message, CATEGORY);

            }
        }


		/// <summary>
		/// Sets the agent's priority. priority is passed as an int parameter, so for example 3
		/// reaches the cmdlet as the number 3 rather than as text.
		/// </summary>
		public void SetAgentPriority(string strAgentIdentity, int priority)
        {
            try
            {
                string cmd = @"Set-TransportAgent -Identity """ + strAgentIdentity + @""" -Priority "+ priority;
                Trace.WriteLine("executing: " + cmd, CATEGORY);
                Command command = new Command("Set-TransportAgent");
                command.Parameters.Add("Identity", strAgentIdentity);
                command.Parameters.Add("Priority", priority);
                InvokeCommand(command);

            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: SetAgentPriority exception: " + ex.Message, CATEGORY);

            }
        }

        /// <summary>
        /// Mirrors UnregisterAgent, with Disable-TransportAgent and the same two-level exception
        /// handling.
        /// </summary>
        public void DisableAgent(string strAgentIdentity)
        {
            try
            {
                string cmd = @"Disable-TransportAgent -Identity """ + strAgentIdentity + @""" -Confirm:$false";
                Trace.WriteLine("executing: " + cmd, CATEGORY);
                try
                {
                    Command command = new Command("Disable-TransportAgent");
                    command.Parameters.Add("Identity", strAgentIdentity);
                    command.Parameters.Add("Confirm", false);
                    InvokeCommand(command);
                }
                catch (CmdletInvocationException ex2)
                {
                    Trace.WriteLine("error: CmdletInvocationException: " + ex2.ToString(), CATEGORY);

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: DisableAgent exception: " + ex.Message, CATEGORY);

            }
        }

		/// <summary>
		/// Brings an agent to the registered-and-enabled state. An unregistered agent is installed
		/// and then enabled. A registered but disabled one is only enabled. One that is already
		/// enabled is left untouched.
		/// </summary>
		public void InstallAgent(string strAgent, string strAssemblyPath, string strAgentFactory)
        {
            try
            {

                if (!this.IsAgentRegistered(strAgent))
                {
                    // RegisterAgent swallows its own errors, so EnableAgent still runs after a
                    // failed install and then fails and traces as well.
                    this.RegisterAgent(strAgent, strAssemblyPath, strAgentFactory);
                    this.EnableAgent(strAgent);

                }
                else
                {
                    //agent is registered
                    if (!this.IsAgentEnabled(strAgent))
                    {
                        this.EnableAgent(strAgent);
                    }
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: InstallAgent exception: " + ex.Message, CATEGORY);

            }
        }


		/// <summary>
		/// Reverses InstallAgent. A registered agent is disabled first if it is enabled, and then
		/// uninstalled. An unregistered identity does nothing.
		/// </summary>
		public void UninstallAgent(string strAgentIdentity)
        {
            try
            {
                if (this.IsAgentRegistered(strAgentIdentity))
                {
                    if (this.IsAgentEnabled(strAgentIdentity))
                    {
                        // Disable comes before uninstall, so an enabled agent is taken out of the
                        // pipeline before its registration is removed.
                        this.DisableAgent(strAgentIdentity);
                    }
                    this.UnregisterAgent(strAgentIdentity);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: UninstallAgent exception: " + ex.Message, CATEGORY);

            }
        }


		/// <summary>
		/// Reads IsMailboxServer from Get-ExchangeServer for the host. This method has no
		/// try/catch, so connection or cmdlet errors propagate to the caller instead of giving
		/// false.
		/// </summary>
		public bool IsMailboxServer(string HostDNSName)
		{
            bool mailbox = false;
            Command command = new Command("Get-ExchangeServer");
            command.Parameters.Add("Identity", HostDNSName);
            Collection<PSObject> subscribers = InvokeCommand(command);

            foreach (PSObject psObj in subscribers)
            {
                PSPropertyInfo info = psObj.Properties["IsMailboxServer"];
                if (info != null)
                {
                    mailbox = (bool)info.Value;
                }
            }
			return mailbox;
		}

        /// <summary>
        /// Same pattern as IsMailboxServer, for IsEdgeServer, except that failures are traced and
        /// give false.
        /// </summary>
        public bool IsEdgeServer(string HostDNSName)
        {
            bool edge = false;
            try
            {
                Command command = new Command("Get-ExchangeServer");
                command.Parameters.Add("Identity", HostDNSName);
                Collection<PSObject> subscribers = InvokeCommand(command);

                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["IsEdgeServer"];
                    if (info != null)
                    {
                        edge = (bool)info.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: IsEdgeServer exception: " + ex.Message, CATEGORY);

            }

            return edge;
        }

        /// <summary>
        /// Reads IsHubTransportServer from Get-ExchangeServer. It returns false on failure, on no
        /// match, or when the property is absent.
        /// </summary>
        public bool IsHubTransportServer(string HostDNSName)
        {
            bool hub = false;
            try
            {
                Command command = new Command("Get-ExchangeServer");
                command.Parameters.Add("Identity", HostDNSName);
                Collection<PSObject> subscribers = InvokeCommand(command);

                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["IsHubTransportServer"];
                    if (info != null)
                    {
                        hub = (bool)info.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: IsHubTransportServer exception: " + ex.Message, CATEGORY);

            }


            return hub;
        }

        /// <summary>
        /// Reads IsUnifiedMessagingServer the same way. The last returned object that carries the
        /// property sets the result.
        /// </summary>
        public bool IsUnifiedMessagingServer(string HostDNSName)
        {
            bool um = false;
            try
            {


                Command command = new Command("Get-ExchangeServer");
                command.Parameters.Add("Identity", HostDNSName);
                Collection<PSObject> subscribers = InvokeCommand(command);

                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["IsUnifiedMessagingServer"];
                    if (info != null)
                    {
                        um = (bool)info.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: IsUnifiedMessagingServer exception: " + ex.Message, CATEGORY);

            }

            return um;
        }


        /// <summary>
        /// Reads IsClientAccessServer. The result collection is only enumerated, so it is held
        /// through ICollection here.
        /// </summary>
        public bool IsClientAccessServer(string HostDNSName)
        {

            bool cas = false;
            try
            {


                Command command = new Command("Get-ExchangeServer");
                command.Parameters.Add("Identity", HostDNSName);
                ICollection<PSObject> subscribers = InvokeCommand(command);

                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["IsClientAccessServer"];
                    if (info != null)
                    {
                        cas = (bool)info.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: IsClientAccessServer exception: " + ex.Message, CATEGORY);

            }

            return cas;
        }

        /// <summary>
        /// Returns the transport server's pickup directory as text, or null when nothing matches or
        /// the call fails.
        /// </summary>
        public string GetPickupFolder(string HostDNSName)
        {
            string folder = null;

            try
            {
                Command command = new Command("get-transportServer");
                command.Parameters.Add("Identity", HostDNSName);
                Collection<PSObject> subscribers = InvokeCommand(command);

                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["PickUpDirectoryPath"];
                    if (info != null)
                    {
                        // A null property value makes ToString throw a NullReferenceException.
                        // That is caught below, and folder stays at its earlier value.
                        folder =info.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: GetPickupFolder exception: " + ex.Message, CATEGORY);

            }

            return folder;
        }

        /// <summary>
        /// Same as GetPickupFolder, but for ReplayDirectoryPath.
        /// </summary>
        public string GetReplayFolder(string HostDNSName)
        {
            string folder = null;

            try
            {
                Command command = new Command("get-transportServer");
                command.Parameters.Add("Identity", HostDNSName);
                Collection<PSObject> subscribers = InvokeCommand(command);

                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["ReplayDirectoryPath"];
                    if (info != null)
                    {
                        folder = info.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: GetReplayFolder exception: " + ex.Message, CATEGORY);

            }

            return folder;
        }

        /// <summary>
        /// Fills the caller's dictionary with every accepted domain name as a key. Only the keys
        /// carry data.
        /// </summary>
        public void GetAcceptedDomain(StringDictionary sc)
        {
            try
            {
                // Cleared before the call, so a failed call leaves the dictionary empty rather
                // than holding stale entries.
                sc.Clear();

                Collection<PSObject> subscribers = InvokeCommand("Get-AcceptedDomain");

                foreach (PSObject psObj in subscribers)
                {
                    PSPropertyInfo info = psObj.Properties["DomainName"];
                    if (info != null)
                    {
                        // StringDictionary.Add throws on a duplicate key and compares keys
                        // case-insensitively. Removing first lets a repeated domain name overwrite
                        // itself instead of aborting the loop.
                        sc.Remove(info.Value.ToString());
                        sc.Add(info.Value.ToString(), "");
                    }
                }


            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: GetAcceptedDomain exception: " + ex.Message, CATEGORY);

            }

        }

        /// <summary>
        /// Stops the transport service through a local runspace. Failures are only traced.
        /// </summary>
        public void StopTransportService()
        {
            try
            {
                InvokeCommandLocal("Stop-Service MSExchangeTransport");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: StopTransportService exception: " + ex.Message, CATEGORY);

            }
        }

        /// <summary>
        /// Starts the transport service through a local runspace, tracing any failure.
        /// </summary>
        public void StartTransportService()
        {
            try
            {
                InvokeCommandLocal("Start-Service MSExchangeTransport");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: StartTransportService exception: " + ex.Message, CATEGORY);

            }
        }
		
        /// <summary>
        /// Shortcut that restarts the transport service through RestartService.
        /// </summary>
        public void RestartTransportService()
        {
            RestartService("MSExchangeTransport");
        }
		
		/// <summary>
		/// Restarts any named service with Restart-Service in a local runspace. A missing service
		/// or a denied stop is traced and not rethrown.
		/// </summary>
		public void RestartService(string strService)
        {
            Trace.WriteLine("Restarting '" + strService + "' service", CATEGORY);
            try
            {
                Command command = new Command("Restart-Service");
                command.Parameters.Add("Name", strService);
                // Adding a name with no value sets it as a switch. Force lets Restart-Service stop
                // a service that other services depend on.
                command.Parameters.Add("Force");
                InvokeCommandLocal(command);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: RestartService exception: " + ex.Message, CATEGORY);
            }
        }

        public void SetExchangePSSnapin(string snapin)
        {
          
        }


        /// <summary>
        /// Creates a mailbox whose name, alias, SAM account name and first name all equal uname.
        /// The UPN is uname followed by '@' and domain. It returns true only when New-Mailbox
        /// reports no error.
        /// </summary>
        public bool CreateMailboxUser(string domain, string uname,string password)
        {
            Trace.WriteLine("CreateMailboxUser(" + domain + "," + uname + ",********)", CATEGORY);
            try
            {
                string upn = uname + "@" + domain;

                // New-Mailbox takes a SecureString password, so the plain string is copied in one
                // character at a time.
                System.Security.SecureString secpassword = new System.Security.SecureString();

                foreach (char o in password)
                {
                    secpassword.AppendChar(o);
                }

                // Made read-only so that nothing can append to the SecureString after it has been
                // built.
                secpassword.MakeReadOnly();

                Command command = new Command("New-Mailbox");
                command.Parameters.Add("Name", uname);
                command.Parameters.Add("Alias", uname);
                command.Parameters.Add("UserPrincipalName", upn);

                command.Parameters.Add("SamAccountName", uname);
                command.Parameters.Add("FirstName", uname);
                command.Parameters.Add("Initials", "");
                command.Parameters.Add("LastName", "");
                command.Parameters.Add("Password", secpassword);
                // The user will not be forced to change the password at first logon.
                command.Parameters.Add("ResetPasswordOnNextLogon", false);
                InvokeCommand(command);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: CreateMailboxUser exception: " + ex.Message, CATEGORY);
                return false;


            }
        }



        /// <summary>
        /// True when get-user returns at least one object for the identity. Not found, access
        /// denied and connection failures all give false, and only the log level differs between
        /// the two catch blocks.
        /// </summary>
        public bool UserExists(string user)
        {
            Trace.WriteLine("UserExists(" + user  + ")", CATEGORY);
            try
            {
                Command command = new Command("get-user");
                
                command.Parameters.Add("Identity", user);
             
                Collection<PSObject> powerShellOutput = InvokeCommand(command);

                // An identity that matches several users still counts as existing.
                return powerShellOutput.Count > 0;
            }
            catch (NotSupportedException ex)
            {
                //not found or access denied
                Trace.WriteLine("warning: UserExists exception: " + ex.Message, CATEGORY);
                return false;

            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: UserExists exception: " + ex.Message, CATEGORY);
                return false;


            }
            
        }

        /// <summary>
        /// Same existence test as UserExists, for management scopes.
        /// </summary>
        public bool ManagementscopeExists(string scope)
        {
            Trace.WriteLine("ManagementscopeExists(" + scope + ")", CATEGORY);
            try
            {
                Command command = new Command("get-ManagementScope");

                command.Parameters.Add("Identity", scope);

                Collection<PSObject> powerShellOutput = InvokeCommand(command);

                return powerShellOutput.Count > 0;
            }
            catch (NotSupportedException ex)
            {
                //not found or access denied
                Trace.WriteLine("warning: ManagementscopeExists exception: " + ex.Message, CATEGORY);
                return false;

            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: ManagementscopeExists exception: " + ex.Message, CATEGORY);
                return false;


            }

        }


        

        /// <summary>
        /// Same existence test, for management role assignments.
        /// </summary>
        public bool ManagementroleassignmentExists(string assignment)
        {
            Trace.WriteLine("ManagementroleassignmentExists(" + assignment + ")", CATEGORY);
            try
            {
                Command command = new Command("get-Managementroleassignment");

                command.Parameters.Add("Identity", assignment);

                Collection<PSObject> powerShellOutput = InvokeCommand(command);

                return powerShellOutput.Count > 0;
            }
            catch (NotSupportedException ex)
            {
                //not found or access denied
                Trace.WriteLine("warning: ManagementroleassignmentExists exception: " + ex.Message, CATEGORY);
                return false;

            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: ManagementroleassignmentExists exception: " + ex.Message, CATEGORY);
                return false;


            }

        }


        /// <summary>
        /// Creates a management scope limited to user mailboxes, then grants the given account the
        /// ApplicationImpersonation role within that scope. It returns true only when both steps
        /// succeed.
        /// </summary>
        public bool SetMailboxUserAccessRight(string domain, string user)
        {
            Trace.WriteLine("SetMailboxUserAccessRight(" + domain + "," + user + ")", CATEGORY);
            try
            {
                // The scope is created from script text so that the recipient filter, quoting
                // included, reaches the cmdlet exactly as written.
                string cmd = "New-ManagementScope -name \"LANDETRO_MA_UMP\" -recipientrestrictionfilter:\"recipienttype -eq 'UserMailbox'\"";
                 // This runspace targets the server found through Active Directory, not the local
                 // machine that InvokeCommand uses.
                 Runspace runspace = GetRunspace();
                 runspace.Open();
                 Pipeline pipeLine = runspace.CreatePipeline(cmd);
                 try
                 {
                     Collection<PSObject> powerShellOutput = pipeLine.Invoke();
                     // Any error, such as a scope that already exists, is turned into an
                     // exception. Control then jumps to the outer catch, the role assignment below
                     // is never attempted, and false is returned.
                     if (pipeLine.Error.Count > 0)
                     {
                         Collection<object> error = pipeLine.Error.ReadToEnd();
                         throw new ApplicationException(error[0].ToString());
                     }
                 }
                 finally
                 {
                     if (pipeLine != null)
                         pipeLine.Dispose();
                     //end pipe
                     runspace.Dispose();
                 }


                // Must run after the scope exists, because customrecipientwritescope refers to the
                // scope by the same fixed name.
                Command command = new Command("New-ManagementRoleAssignment");
                command.Parameters.Add("Name", "LANDETRO_MRA_UMP");
                command.Parameters.Add("role", "applicationimpersonation");
                command.Parameters.Add("user", domain + "\\" + user);
                command.Parameters.Add("customrecipientwritescope", "LANDETRO_MA_UMP");
                InvokeCommand(command);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: SetMailboxUserAccessRight exception: " + ex.Message, CATEGORY);
                return false;


            }
        }

        /// <summary>
        /// Looks up a role assignment and returns its RoleAssigneeName through user. The method
        /// returns false when nothing matches or the call fails.
        /// </summary>
        public bool GetManagementroleassignmentUser(string assignment, out string user)
        {
            Trace.WriteLine("GetManagementroleassignmentUser(" + assignment + ")", CATEGORY);
            // user is set before the try because an out parameter must be assigned on every path,
            // including the catch.
            user = "";
            try
            {
                Command command = new Command("get-Managementroleassignment");

                command.Parameters.Add("Identity", assignment);

                Collection<PSObject> powerShellOutput = InvokeCommand(command);

                if (powerShellOutput.Count > 0)
                {
                    // Only the first match is read. If it has no RoleAssigneeName property, the
                    // null access throws and the catch returns false with user still empty.
                    user = powerShellOutput[0].Properties["RoleAssigneeName"].Value.ToString();
                    return true;
                }
                else
                {
                    return false;
                }
            }

            catch (Exception ex)
            {
                Trace.WriteLine("error: GetManagementroleassignmentUser exception: " + ex.Message, CATEGORY);
                return false;


            }

        }


        /// <summary>
        /// Removes a management scope without prompting. It returns true when the cmdlet reports no
        /// error and false on any exception.
        /// </summary>
        public bool RemoveManagementscope(string scope)
        {
            Trace.WriteLine("RemoveManagementscope("+scope+")", CATEGORY);
            try
            {

                Command command = new Command("remove-managementscope");
                command.Parameters.Add("Identity", scope);
                command.Parameters.Add("Confirm", false);
                InvokeCommand(command);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: RemoveManagementscope exception: " + ex.Message, CATEGORY);
                return false;


            }
        }

        /// <summary>
        /// Removes a management role assignment without prompting, with the same return rule as
        /// RemoveManagementscope.
        /// </summary>
        public bool RemoveManagementroleassignment(string assignment)
        {
            Trace.WriteLine("RemoveManagementroleassignment(" + assignment + ")", CATEGORY);
            try
            {
                Command command = new Command("remove-managementroleassignment");
                command.Parameters.Add("Identity", assignment);
                command.Parameters.Add("Confirm", false);
                InvokeCommand(command);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: RemoveManagementroleassignment exception: " + ex.Message, CATEGORY);
                return false;


            }
        }

        /// <summary>
        /// Removes a mailbox without prompting, with the same return rule.
        /// </summary>
        public bool RemoveMailbox(string mailbox)
        {
            Trace.WriteLine("RemoveMailbox(" + mailbox + ")", CATEGORY);
            try
            {
                Command command = new Command("remove-mailbox");
                command.Parameters.Add("Identity", mailbox);
                command.Parameters.Add("Confirm", false);
                InvokeCommand(command);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: RemoveMailbox exception: " + ex.Message, CATEGORY);
                return false;


            }
        }



        /// <summary>
        /// Cached endpoint URI for GetRunspace. Once set, the Active Directory lookup is not
        /// repeated for the life of this object.
        /// </summary>
        string kerbconnectionUri="";
        /// <summary>
        /// Builds, but does not open, a Kerberos runspace to the endpoint that
        /// GetRemotePowershellURL finds. The caller must open and dispose it.
        /// </summary>
        private Runspace GetRunspace()
        {

            if(string.IsNullOrEmpty(kerbconnectionUri))
                kerbconnectionUri = GetRemotePowershellURL();

            
            PSCredential credential = null;


            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(kerbconnectionUri), shellUri, credential);
            
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;

            Runspace runspace = CreateExchangeRunspace(connectionInfo);

            return runspace;
        }

        /// <summary>
        /// Finds a Client Access server in this computer's Active Directory site by searching the
        /// configuration partition, and returns its remote PowerShell URL. It throws when no
        /// suitable server is found.
        /// </summary>
        public static string GetRemotePowershellURL()
        {
            string server = string.Empty;
            ActiveDirectorySite site = ActiveDirectorySite.GetComputerSite();
            // The forest name is taken from the first domain of the site and used as the LDAP host
            // for the search.
            string rootDomain = site.Domains[0].Forest.Name;
            DirectoryEntry siteEntry = site.GetDirectoryEntry();
            string siteName = siteEntry.Path.Substring(siteEntry.Path.LastIndexOf('/') + 1);
            siteEntry.Dispose();
            site.Dispose();
            DirectoryEntry rootDSE = new DirectoryEntry("LDAP://rootDSE");
            // The configuration naming context becomes the search base, because Exchange server
            // objects live in the configuration partition.
            string configNC = rootDSE.Properties["configurationNamingContext"].Value.ToString();
            rootDSE.Dispose();
            DirectoryEntry srchRoot = new DirectoryEntry("LDAP://" + rootDomain + "/" + configNC);
            string servFilter = "(&(objectClass=msExchExchangeServer)(versionNumber>=1937801568)(msExchServerSite=" + siteName + "))";
            using (srchRoot)
            using (DirectorySearcher dSrch = new DirectorySearcher(srchRoot, servFilter, new string[] { "msexchcurrentserverroles", "networkaddress", "serialnumber" }, SearchScope.Subtree))
            {
                // A nonzero page size makes the searcher request paged results, so more entries
                // than the server's per-query limit can be returned.
                dSrch.PageSize = 1000;
                using (SearchResultCollection srchResult = dSrch.FindAll())
                foreach (SearchResult result in srchResult)
                {
                    // msexchcurrentserverroles is read as a bit mask, and the ClientAccess flag is
                    // tested with a bitwise AND.
                    int serverRole = (int)result.Properties["msexchcurrentserverroles"][0];
                    if ((serverRole & (int)ServerRole.ClientAccess) != 0)
                    {
                        foreach (object entry in result.Properties["networkaddress"])
                        {
                            string addr = entry.ToString();
                            if (addr.StartsWith("ncacn_ip_tcp"))
                            {
                                // "ncacn_ip_tcp" is 12 characters long, so Substring(13) skips it
                                // plus the one separator character after it and keeps the host
                                // name. The inner break stops at the first such address, but the
                                // outer loop does not stop, so the last matching server found
                                // wins.
                                server = addr.Substring(13);
                                break;
                            }
                        }
                    }
                }
            }
            // An empty result means no server in this site matched both the role test and the
            // address prefix.
            if (string.IsNullOrEmpty(server))
            {

                throw new Exception("Failed to Locate CAS Exchange Server");
            }
            // The URL uses plain http and the /Powershell path, the same form that InvokeCommand
            // builds for the local machine.
            return "http://" + server + "/Powershell";
        }


    }
}
