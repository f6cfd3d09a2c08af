/*
 * Gathers host and product settings for a Windows Forms switchboard tool and carries out its
 * maintenance actions. The constructor reads an ini file in the working directory to find a base
 * key under HKLM, and every registry helper after that builds its paths from that key. It then
 * reads the product and log folders and the UI language from that key. Other helpers read and
 * rewrite XML config files under the product folder, switch trace listeners on or off in app
 * config files, delete log files, and run an external process. The process runner blocks on a flag
 * that its Exited handler sets from another thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Cryptography.X509Certificates;

using SelraNix.ML.MECS;

using Microsoft.Win32;
namespace MESwitchBoard
{
    public class Helpers
    {
        /// <summary>
        /// Mirrors the Win32 SYSTEM_INFO layout field for field, because the runtime marshals it by
        /// position, so the field order and types must stay as they are.
        /// </summary>
        internal struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;
            public System.IntPtr lpMinimumApplicationAddress;
            public System.IntPtr lpMaximumApplicationAddress;
            public System.UIntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }
		
		/// <summary>
		/// Values of wProcessorArchitecture as defined by the Win32 headers; GetPlatform only tests
		/// the first three.
		/// </summary>
		internal const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
		internal const ushort PROCESSOR_ARCHITECTURE_IA64 = 6;
		internal const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
		internal const ushort PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF;
		
		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		internal static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		internal static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);
		
		/// <summary>
		/// Picks the kernel32 call by OS version, because GetNativeSystemInfo exists only from
		/// Windows 5.1 onward. Under WOW64 the native call reports the real machine architecture
		/// rather than the 32-bit view. Both AMD64 and IA64 map to X64, Intel maps to X86, and any
		/// other value, including 0xFFFF, falls through to Unknown.
		/// </summary>
		public Platform GetPlatform()
		{
			var info = new SYSTEM_INFO();

			if (Environment.OSVersion.Version.Major > 5 || (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1))
			{
				GetNativeSystemInfo(ref info);
			}
			else
			{
				GetSystemInfo(ref info);
			}
			    
			switch (info.wProcessorArchitecture)
			{
				case PROCESSOR_ARCHITECTURE_AMD64:
				case PROCESSOR_ARCHITECTURE_IA64:
					return Platform.X64;
				
				case PROCESSOR_ARCHITECTURE_INTEL:
					return Platform.X86;
			}
			
			return Platform.Unknown;
		}

        #region Helpers for the main Form

        // set once the last started process has exited
        public bool ProcessExited
        {
            // Read and written under objLock, because the Exited handler sets this flag from a
            // thread other than the one polling it in CreateProcess.
            get
            {
                bool bRes;
                lock (objLock)
                {
                    bRes = m_bProcessExited;
                }
                return bRes;
            }
            set
            {
                lock (objLock)
                {
                    m_bProcessExited = value;
                }
            }
        }

        /// <summary>
        /// False when the constructor found no usable key, and in that case the folder properties
        /// stay empty strings.
        /// </summary>
        public bool RegistryKeyLoaded { get { return m_sRegKeyIni.Length > 0; } }

        public string DebugFolder { get { return m_sDebugFolder; } }

        public string ProductFolder { get { return m_sProductFolder; } }

        // Source or Sink archives, depending on the server mode
        public string BackupCopiesFolder
        {
            // The comparison relies on the ordering of the MSExchangeInstalled values:
            // Exchange2007 and any value ranked above it select SourceArchives, and every other
            // value, including Error, selects SinkArchives.
            get
            {
                if (ExchangeInstalled >= MSExchangeInstalled.Exchange2007) return Path.Combine(m_sProductFolder, "SourceArchives");
                else return Path.Combine(m_sProductFolder, "SinkArchives");
            }
        }

        public MSExchangeInstalled ExchangeInstalled
        {
            get
            {
                // The raw modExch number is cached, with -1 meaning not loaded yet. After a
                // failure the field is reset to -1, so the configuration is queried again on the
                // next read and Error is returned each time until a query succeeds.
                if (m_iMSExchangeInstalled == -1)
                {
                    try
                    {
                        // Get modExch flags
                        IConfiguration Conf = Configuration.CreateInstance();
                        m_iMSExchangeInstalled = Conf.GetModExch();

                        MSExchangeInstalled eResult = GetServerType(m_iMSExchangeInstalled);
                        Trace.WriteLine(string.Format("modexch: {0} [{1}]", m_iMSExchangeInstalled, eResult), CATEGORY);
                        return eResult;
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("Error: {0}", ex.Message), CATEGORY);
                        m_iMSExchangeInstalled = -1;
                        return GetServerType(m_iMSExchangeInstalled);
                    }
                }
                else
                {
                    return GetServerType(m_iMSExchangeInstalled);
                }
            }
        }

        #endregion // Helpers for the main Form

        #region Miscellaneous helpers

        /// <summary>
        /// Category label passed with every Trace.WriteLine call in this class.
        /// </summary>
        private const string CATEGORY = "MESwitchBoard";
        /// <summary>
        /// Relative name, so it is resolved against the process's current working directory, not
        /// the executable's folder.
        /// </summary>
        private const string REGKEY_INIFILE = "registrykey.ini";
        
        private string m_sRegKeyIni = "";
        private string m_sProductFolder = "";
        private string m_sDebugFolder = "";
        private int m_iMSExchangeInstalled = -1;
        private bool m_bProcessExited = false;
        /// <summary>
        /// Static, so every Helpers instance shares the same lock.
        /// </summary>
        private static Object objLock = "MESwitchBoardLock";

        /// <summary>
        /// If the ini file yields no key, the constructor returns early, so the product folder, log
        /// folder and culture are never set.
        /// </summary>
        public Helpers()
        {
            Trace.WriteLine("-------------------------------------------------------", CATEGORY);

            m_sRegKeyIni = ReadRegistryKeyIni();
            if (m_sRegKeyIni.Length == 0) return;
            Trace.WriteLine("RegKeyIni: " + m_sRegKeyIni, CATEGORY);

            // ProductFolder is in <RegKey1><RegKey2>\Path
            m_sProductFolder = GetRegistryEntry("", "Path");
            Trace.WriteLine("Product folder: " + m_sProductFolder, CATEGORY);

            // DebugFolder is in <RegKey1><RegKey2>\Config\LogDir
            m_sDebugFolder = GetRegistryEntry("Config", "LogDir");
            Trace.WriteLine("Debug folder: " + m_sDebugFolder, CATEGORY);

            // Set the culture based on language registry setting
            SetCulture();
        }

        /// <summary>
        /// Opens HKLM plus the base key, adding a subkey and a trailing backslash when one is
        /// given. For example, a base key "SOFTWARE\A\" with rKey "Config" becomes
        /// "SOFTWARE\A\Config\". A missing value converts to "", and a missing key or any exception
        /// also returns "", so callers cannot tell a missing value from an empty one.
        /// </summary>
        internal string GetRegistryEntry(string rKey, string rValue)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine;
                string sParentRegKey = m_sRegKeyIni;
                if (rKey.Length > 0) sParentRegKey += rKey + "\\";
                RegistryKey rSubKey = rk.OpenSubKey(sParentRegKey);
                if (rSubKey == null)
                {
                    Trace.WriteLine("ERROR: Registry key NOT found: " + sParentRegKey, CATEGORY);
                    rk.Close();
                    return "";
                }
                string sRegValue = Convert.ToString(rSubKey.GetValue(rValue));
                rSubKey.Close();
                rk.Close();
                Trace.WriteLine(string.Format("Reading regkey: {0}[{1}]={2}", sParentRegKey, rValue, sRegValue), CATEGORY);
                return sRegValue;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                return "";
            }
        }

        /// <summary>
        /// CreateSubKey opens the key, or creates it if it does not exist yet, before the value is
        /// set. The method returns false on any exception, for example when the process lacks write
        /// access to HKLM.
        /// </summary>
        internal bool WriteRegistryEntry(string rKey, string rValueName, object rValue, RegistryValueKind rValueKind)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine;
                string sParentRegKey = m_sRegKeyIni;
                if (rKey.Length > 0) sParentRegKey += rKey + "\\";
                RegistryKey rSubKey = rk.CreateSubKey(sParentRegKey);
                rSubKey.SetValue(rValueName, rValue, rValueKind);
                rSubKey.Close();
                rk.Close();
                Trace.WriteLine(string.Format("Writing regkey: {0}[{1}]={2}", sParentRegKey, rValueName, rValue), CATEGORY);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Reads the value attribute of the add element whose key matches, under a root appSettings
        /// element. If no element matches, xNode is null and the dereference throws; the catch then
        /// returns "", the same result as a failed load.
        /// </summary>
        internal string GetProductConfigFileValue(string sKey)
        {
            string sConfigFile = Path.Combine(m_sProductFolder, "Data\\product.config");
            try
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(sConfigFile);
                System.Xml.XmlNode xNode = xDoc.SelectSingleNode(string.Format("appSettings/add[@key='{0}']", sKey));
                string sValue = xNode.Attributes["value"].Value;
                Trace.WriteLine(string.Format("Reading <add key={0} value={1}> from product.config", sKey, sValue), 
                    CATEGORY);
                return sValue;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                return "";
            }
        }

        /// <summary>
        /// Builds a fresh add element and swaps it in for the existing one in place, so the key is
        /// expected to be present already; this method replaces an entry rather than adding one.
        /// The whole document is saved back to the same path.
        /// </summary>
        internal bool WriteToProductConfigFile(string sKey, string sNewValue)
        {
            string sConfigFile = Path.Combine(m_sProductFolder, "Data", "product.config");
            try
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(sConfigFile);

                System.Xml.XmlNode xAppSettings = xDoc.SelectSingleNode("appSettings");
                System.Xml.XmlNode xOldChild = xDoc.SelectSingleNode(string.Format("appSettings/add[@key='{0}']", sKey));
                System.Xml.XmlNode xNewChild = xDoc.CreateNode(System.Xml.XmlNodeType.Element, "add", "");
                System.Xml.XmlAttribute attrKey = xDoc.CreateAttribute("key");
                attrKey.Value = sKey;

                System.Xml.XmlAttribute attrValue = xDoc.CreateAttribute("value");
                attrValue.Value = sNewValue;

                xNewChild.Attributes.Append(attrKey);
                xNewChild.Attributes.Append(attrValue);
                xAppSettings.ReplaceChild(xNewChild, xOldChild);

                xDoc.Save(sConfigFile);
                Trace.WriteLine(string.Format("Written <add key={0} value={1}> to product.config", sKey, sNewValue), 
                    CATEGORY);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Deletes only the files directly inside the log folder; subfolders are left alone. A file
        /// that cannot be deleted is logged and skipped, and the method still returns true. It
        /// returns false only when the folder listing itself fails, for example when the folder
        /// path is empty.
        /// </summary>
        internal bool DeleteDebugLogs()
        {
            try
            {
                Trace.WriteLine("Deleting debug logs...", CATEGORY);
                string[] sFiles = Directory.GetFiles(m_sDebugFolder);
                foreach (string sFile in sFiles)
                {
                    try
                    {
                        File.Delete(sFile);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message + ": " + sFile, CATEGORY);
                    }
                }
                Trace.WriteLine("Debug logs deleted successfully", CATEGORY);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Runs the program hidden and waits for it to finish while the UI keeps pumping messages.
        /// Returns true only when the exit code is 0.
        /// </summary>
        internal bool CreateProcess(string sFileName, string sArguments)
        {
            string sExpandedArgs = "";
            try
            {
                // The flag must be cleared before Start. Otherwise a value left over from an
                // earlier run would end the wait loop at once.
                ProcessExited = false;
                using Process p = new Process();
                p.StartInfo.FileName = sFileName;
                sExpandedArgs = Environment.ExpandEnvironmentVariables(sArguments);
                p.StartInfo.Arguments = sExpandedArgs;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Delegate EXITED signal to this.Process_Exited    
                p.EnableRaisingEvents = true;
                p.Exited += new EventHandler(Process_Exited);

                p.Start();

                // Polls every 100 ms and calls DoEvents, so the form keeps repainting and handling
                // input while the child process runs.
                while (!ProcessExited)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }

                // Log the exit code
                string sWithError = "Process <{0} {1}> exited with ExitCode [{2}]";
                if (p.ExitCode != 0) sWithError = "Error: " + sWithError;
                Trace.WriteLine(string.Format(sWithError, p.StartInfo.FileName, p.StartInfo.Arguments, p.ExitCode), 
                    CATEGORY);
                if (p.ExitCode != 0) return false;

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Error: {0} <{1} {2}>", ex.Message, sFileName, sExpandedArgs), CATEGORY);
                return false;
            }
        }

        /// <summary>
        /// Returns the text after the first '=' in the ini file, ending in a backslash, and only
        /// after confirming that the key opens under HKLM; in every other case it returns "". For
        /// example, a file containing "Key=SOFTWARE\A" yields "SOFTWARE\A\". Trim runs on the whole
        /// file before the split, so spaces right after '=' are kept.
        /// </summary>
        private string ReadRegistryKeyIni()
        {
            StreamReader sr = null;
            try
            {
                if (File.Exists(REGKEY_INIFILE))
                {
                    sr = new StreamReader(REGKEY_INIFILE);
                    string sAllFile = sr.ReadToEnd().Trim();
                    sr.Close();

                    const string sSplitter = "=";
                    // When the file has no '=', IndexOf gives -1 and Substring(0) returns the
                    // whole trimmed text as the key.
                    string sRegKeyIni = sAllFile.Substring(sAllFile.IndexOf(sSplitter[0])+1);
                    if (sRegKeyIni == null)
                    {
                        Trace.WriteLine("ERROR: Registry key not found in file!", CATEGORY);
                        return "";
                    }
                    if (sRegKeyIni.Length == 0)
                    {
                        Trace.WriteLine("ERROR: Registry key is empty!", CATEGORY);
                        return "";
                    }

                    // Ensure it always ends with '\'
                    if (!sRegKeyIni.EndsWith("\\")) sRegKeyIni += "\\";

                    // Test the registry key at HKLM before returning
                    RegistryKey rk = Registry.LocalMachine;
                    // Opening the key checks that it exists before it becomes the base path for
                    // every later registry call.
                    RegistryKey rSubKey = rk.OpenSubKey(@sRegKeyIni);
                    if (rSubKey == null)
                    {
                        Trace.WriteLine("ERROR: Cannot obtain registry entry " + sRegKeyIni, CATEGORY);
                        rk.Close();
                        return "";
                    }
                    rSubKey.Close();
                    rk.Close();
                    return sRegKeyIni;
                }
                else
                {
                    Trace.WriteLine(string.Format("ERROR: File not found {0}", REGKEY_INIFILE), CATEGORY);
                    return "";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
                if (sr != null) sr.Close();
                return "";
            }
        }

        /// <summary>
        /// Returns bare file names, not full paths, that match the wildcard pattern. When nothing
        /// matches, it returns true with a null array, so callers must check for null as well as
        /// the return value.
        /// </summary>
        internal bool GetAppConfigFiles(string sFolder, string sFileTypes, out string[] saFiles)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(sFolder);
                FileInfo[] fi = di.GetFiles(sFileTypes);
                if (fi.Length > 0)
                {
                    saFiles = new string[fi.Length];
                    for (int i=0; i<saFiles.Length; i++)
                        saFiles[i] = fi[i].Name;
                }
                else saFiles = null;
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: " + ex.Message, CATEGORY);
                saFiles = null;
                return false;
            }
        }

        /// <summary>
        /// Works only on the first listeners node the XPath finds. To disable tracing, each add
        /// element is replaced by a comment holding its markup. To enable it, each comment whose
        /// text starts with "&lt;add" is parsed back into an element and imported. If there is no
        /// listeners node, the file is left unchanged and the method returns true.
        /// </summary>
        internal bool SetManagedTracingSettings(string sAppConfigFile, bool bEnableTracing)
        {
            string sXPathToSettings = "//configuration/system.diagnostics/trace/listeners";
            System.Xml.XmlTextReader tr = null;
            try
            {
                if (bEnableTracing) Trace.WriteLine("Enabling trace settings for " + sAppConfigFile, CATEGORY);
                else Trace.WriteLine("Disabling trace settings for " + sAppConfigFile, CATEGORY);

                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                // The file is read through this reader, which keeps it open until Close, so it is
                // closed before Save writes to the same path.
                tr = new System.Xml.XmlTextReader(sAppConfigFile);
                tr.XmlResolver = null; // don't bother fetching the DTD, if any.
                xDoc.Load(tr);
                System.Xml.XmlNodeList xNodeList = xDoc.SelectNodes(sXPathToSettings);
                if (xNodeList == null)
                {
                    Trace.WriteLine("No trace settings found for " + sAppConfigFile, CATEGORY);
                    tr.Close();
                    return true;
                }
                if (xNodeList.Count == 0)
                {
                    Trace.WriteLine("No trace settings found for " + sAppConfigFile, CATEGORY);
                    tr.Close();
                    return true;
                }
                // The children are copied into an array first, because removing and appending
                // nodes while walking the live ChildNodes list would shift its indexes and skip or
                // repeat nodes.
                System.Xml.XmlNode[] xChildren = new System.Xml.XmlNode[xNodeList[0].ChildNodes.Count];
                for (int i = 0; i < xChildren.Length; i++)
                    xChildren[i] = xNodeList[0].ChildNodes[i];
                foreach (System.Xml.XmlNode xChild in xChildren)
                {
                    switch (xChild.NodeType)
                    {
                        case System.Xml.XmlNodeType.Element:
                            if (xChild.OuterXml.Trim().StartsWith("<add") && !bEnableTracing)
                            {
                                System.Xml.XmlNode xNewChild = xDoc.CreateNode(System.Xml.XmlNodeType.Comment, "add", "");
                                xNewChild.Value = xChild.OuterXml;
    
                                xNodeList[0].RemoveChild(xChild);
                                // Moved nodes are appended, so the rewritten entries end up after
                                // any untouched children rather than in their old positions.
                                xNodeList[0].AppendChild(xNewChild);
                            }
                            break;
                        case System.Xml.XmlNodeType.Comment:
                            if (xChild.Value.Trim().StartsWith("<add"))
                            {
                                if (bEnableTracing)
                                {
                                    System.Xml.XmlDocument xDoc2 = new System.Xml.XmlDocument();
                                    xDoc2.XmlResolver = null;
                                    // The comment text is parsed as its own small document, and
                                    // the resulting element must be imported into xDoc before it
                                    // can be appended there.
                                    xDoc2.LoadXml(xChild.Value.Trim());
                                    System.Xml.XmlNode xNewChild = xDoc2.ChildNodes[0];
                                    xNodeList[0].RemoveChild(xChild);
                                    xNodeList[0].AppendChild(xDoc.ImportNode(xNewChild, true));
                                }
                            }
                            break;
                    }
                }
                tr.Close();
                xDoc.Save(sAppConfigFile);

                Trace.WriteLine("Trace settings successfully adjusted for " + sAppConfigFile, CATEGORY);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
                if (tr != null) tr.Close();
                return false;
            }
        }

        /// <summary>
        /// Maps the modExch number to a server type. -1 gives Error; 0, 1 and 2 give
        /// NonExchange2007; 3 gives Exchange2007; and 4 or any larger value, for example 7, gives
        /// Exchange2010. Other negative values, for example -5, give NonExchange2007.
        /// </summary>
        private MSExchangeInstalled GetServerType(int iModExch)
        {
            switch (iModExch)
            {
                case -1: 
                    return MSExchangeInstalled.Error;
                case 0: 
                    return MSExchangeInstalled.NonExchange2007;
                case 1: 
                    return MSExchangeInstalled.NonExchange2007;
                case 2: 
                    return MSExchangeInstalled.NonExchange2007;
                case 3: 
                    return MSExchangeInstalled.Exchange2007;
                case 4: 
                    return MSExchangeInstalled.Exchange2010;
                default:
                    if (iModExch > 2)
                        return MSExchangeInstalled.Exchange2010;
                    else
                        return MSExchangeInstalled.NonExchange2007;
            }
        }

        /// <summary>
        /// Runs on a thread separate from the polling loop, and setting the flag is the signal that
        /// ends the wait in CreateProcess.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e)
        {
            ProcessExited = true;
        }

        // Gets the language registry value and sets the corresponding culture
        private void SetCulture()
        {
            // Only these four language names, compared case-insensitively after trimming, change
            // the UI culture. Any other value, or an empty one, leaves the current culture
            // unchanged. Only the current thread's UI culture is changed, so other threads keep
            // their own.
            try
            {
                string sLanguageSetting = GetRegistryEntry("Config", "language").ToLower().Trim();
                if (sLanguageSetting.Equals("german"))
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
                }
                else if (sLanguageSetting.Equals("spanish"))
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("es-ES");
                }
                else if (sLanguageSetting.Equals("italian"))
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("it-IT");
                }
                else if (sLanguageSetting.Equals("russian"))
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: " + ex.Message, CATEGORY);
            }
        }

        #endregion // Miscellaneous helpers
    }
}
