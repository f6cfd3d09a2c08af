/*
 * Wraps a configuration object for a setup wizard. Most methods create a fresh instance through
 * Configuration.CreateInstance and read or change one setting, and each change is followed by
 * WriteRefresh. Domain and address lists pass between callers and the store in two forms: as
 * StringDictionary keys, whose values are ignored, and as ArrayList copies of those keys.
 * ResolvePerimeterIPs instead joins the domain keys into one comma-separated string for the native
 * PerimRes.GetMXRecordsList and splits the text it returns into the caller's list. Failures are
 * written to Trace under one category. Some methods then swallow them and report false or an empty
 * result, and the later ones rethrow.
 */
using System;
using System.Collections.Specialized;

using System.Diagnostics;

using System.Runtime.InteropServices;
using System.Collections;


namespace Exchange2007Setup
{
	public class ExchangeSetupHelper
	{ 
		
		/// <summary>
		/// Trace category passed with every message this class writes, so its output can be
		/// filtered as one group.
		/// </summary>
		const string CATEGORY = "e2k7wizard";

		/// <summary>
		/// Replaces the stored local domains with the keys of sc and never reads its values.
		/// StringDictionary keeps keys lowercased, so "Example.COM" is written as "example.com",
		/// and key order is not insertion order. Any failure, including a null sc, is traced and
		/// swallowed, so the caller gets no sign that nothing was saved.
		/// </summary>
		public static void  SetAcceptedDomain( StringDictionary sc )
		{
			
			try
			{
                ArrayList domains = new ArrayList();
        		
				SelraNix.ML.MECS.IConfiguration c = 	SelraNix.ML.MECS.Configuration.CreateInstance();
				foreach (string domain in sc.Keys)
				{
					domains.Add(domain);
				}
				c.SetLocalDomains(domains);
				c.WriteRefresh();

			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetAcceptedDomain exception: "  + ex.Message,CATEGORY);
			
			}

		}

		/// <summary>
		/// Returns the stored local domains as keys with empty values; entries that differ only in
		/// case are one key. A read error returns an empty dictionary, so it and an empty list
		/// look the same.
		/// </summary>
		public static StringDictionary GetAcceptedDomain()
		{
			try
			{
				StringDictionary domains = new StringDictionary();
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				
				// The indexer, unlike Add, overwrites a key that is already present, so repeated
				// domains collapse into one instead of throwing.
				foreach ( string domain in c.GetLocalDomains())
					domains[domain] = "";


				return(domains);
				
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: GetAcceptedDomain exception: "  + ex.Message,CATEGORY);
				return(new StringDictionary());
			}
		}
        /// <summary>
        /// Appends each address the native GetMXRecordsList returns for the domains in sc's keys to
        /// iplist, which must already be a list. Unlike its neighbours it has no catch, so
        /// exceptions from the join or the native call reach the caller.
        /// </summary>
        public static void ResolvePerimeterIPs(StringDictionary sc, ref ArrayList iplist , out bool bLocalHostIsPerimeter,
                                                out bool bMultiplePerimeterServers
                                                )
        {

            Trace.WriteLine("ResolvePerimeterIPs()",CATEGORY);
            // Both out flags get defaults before the early return below because C# requires out
            // parameters to be assigned on every path. With no domains the caller therefore sees
            // true and false.
            bLocalHostIsPerimeter = true;
            bMultiplePerimeterServers = false;
            if (sc.Count <= 0) return;

            ArrayList arr = new ArrayList();
            foreach (string domain in sc.Keys)
            {
                arr.Add(domain);
            }

            string strDomainList = "";
                
            // Joins the keys with commas and no spaces: keys "a.com" and "b.com" give
            // "a.com,b.com", and a single key gives just that key. arr has at least one entry here
            // because of the count check above.
            strDomainList = (string) arr[0];

            for (int i = 1; i < arr.Count; i++)
            {
                strDomainList += ",";
                strDomainList += (string)arr[i];
            }
                    
            IntPtr pIPAddresses = IntPtr.Zero; 

            Trace.WriteLine("ResolvePerimeterIPs: checking domains: " + strDomainList, CATEGORY);

            int iCount = 0;
            // The native call allocates a BSTR into pIPAddresses and sets the two perimeter flags,
            // so it overwrites the defaults set above.
            int dw = PerimRes.GetMXRecordsList(strDomainList, out iCount, ref pIPAddresses,
                                                    out bLocalHostIsPerimeter, out bMultiplePerimeterServers);
            // The returned text is read and freed only when the call returns 0 and a positive
            // count. Any other result leaves iplist unchanged.
            if ((0 == dw) &&  ( iCount > 0))
            {
                string strList;
                strList = Marshal.PtrToStringBSTR(pIPAddresses);
                Trace.WriteLine("ResolvePerimeterIPs: Perimeter IP list: " + strList, CATEGORY);
                Marshal.FreeBSTR(pIPAddresses);
                // Splits on commas only, with no trimming, so "a,b" adds two entries. Existing
                // entries in iplist are kept, so repeated calls can add the same address twice.
                string[] words = strList.Split(',');
                foreach (string w in words)
                {
                    iplist.Add(w);
                }

            }

        }

		/// <summary>
		/// Replaces the stored perimeter address list with iplist's keys, which StringDictionary
		/// has lowercased, and ignores the values. Errors are traced and swallowed, so the caller
		/// has no result to check.
		/// </summary>
		public static void SetPerimeterIPs(StringDictionary iplist)
		{
            Trace.WriteLine("SetPerimeterIPs()",CATEGORY);

			try
			{
				SelraNix.ML.MECS.IConfiguration c = 	SelraNix.ML.MECS.Configuration.CreateInstance();

				ArrayList ips = new ArrayList();
  
				foreach ( string ip in iplist.Keys)
					ips.Add(ip);
				
				c.SetPerimeterIPsList(ips);
				c.WriteRefresh(); 

			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetPerimeterIPs exception: " + ex.Message,CATEGORY);
			}

		} 
 

		/// <summary>
		/// Add throws on a key already present, and keys compare case-insensitively. A repeated
		/// entry therefore sends the whole call into the catch, and the caller gets an empty
		/// dictionary, the same as on a read error.
		/// </summary>
		public static StringDictionary GetPerimeterIPsList()
		{
            Trace.WriteLine("GetPerimeterIPsList()",CATEGORY);

			try
			{
				SelraNix.ML.MECS.IConfiguration c = 	SelraNix.ML.MECS.Configuration.CreateInstance();
				StringDictionary  ips = new StringDictionary();

				foreach ( string ip in c.GetPerimeterIPsList())
					ips.Add(ip,"");
				
				return(ips);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: GetPerimeterIPsList exception: " + ex.Message,CATEGORY);
				return(new StringDictionary());
			}

		}
	
		/// <summary>
		/// Passes val to the configuration without a range check and commits it. Failures are
		/// traced and swallowed.
		/// </summary>
		public static void SetEDTNotperimetersmtp(int val)
		{
            Trace.WriteLine("SetEDTNotperimetersmtp()" ,CATEGORY);
 
            try
            {
                SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
                
                c.SetEDTNotperimetersmtp(val);
                c.WriteRefresh();             
            }


            catch (Exception ex)
            {
                Trace.WriteLine("error: SetEDTNotperimetersmtp exception: " + ex.Message , CATEGORY);
            }

		} 
	
		/// <summary>
		/// Returns true only when both the folder change and WriteRefresh finish without an
		/// exception. Any failure is traced and yields false, and the path is passed on unchecked.
		/// </summary>
		public static bool SetSMTPPickupFolder(string pickupfolder)
		{
			bool fReturn=false;
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				
				c.SetSMTPPickupFolder(pickupfolder);

				c.WriteRefresh();
				fReturn=true;
				
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetSMTPPickupFolder exception: "  + ex.Message,CATEGORY);
			
			}

			return fReturn;

		}


         /// <summary>
         /// Same shape as SetSMTPPickupFolder but for the replay folder: true means both calls
         /// returned normally.
         /// </summary>
         public static bool SetSMTPReplayFolder(string replayfolder)
        {
            bool fReturn = false;
            try
            {
                SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();

                c.SetSMTPReplayFolder(replayfolder);

                c.WriteRefresh();
                fReturn = true;

            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: SetSMTPReplayFolder exception: " + ex.Message,CATEGORY);

            }

            return fReturn;

        }



		/// <summary>
		/// The role setters from here to SetExchangeServer share one shape: a fresh instance, one
		/// write, WriteRefresh, and true only if nothing threw. They do not rethrow, so false is
		/// the only failure signal.
		/// </summary>
		public static bool SetIsMailboxServer(bool bVal)
		{
			bool fReturn=false;
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetIsMailboxServer(bVal);
				c.WriteRefresh();
				fReturn=true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetIsMailboxServer exception: "  + ex.Message,CATEGORY);

			}

			return fReturn;
		}

		public static bool SetIsEdgeServer(bool bVal)
		{
			bool fReturn=false;
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetIsEdgeServer(bVal);
				c.WriteRefresh();
				fReturn=true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetIsEdgeServer exception: "  + ex.Message,CATEGORY);
			}

			return fReturn;
		}

		public static bool SetIsHubTransportServer(bool bVal)
		{
			bool fReturn=false;
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetIsHubTransportServer(bVal);
				c.WriteRefresh();
				fReturn=true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetIsHubTransportServer exception: "  + ex.Message,CATEGORY);
			}

			return fReturn;
		} 
		
		public static bool SetIsUnifiedMessagingServer(bool bVal) 
		{ 
			bool fReturn = false; 
			try 
			{ 
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance(); 
				c.SetIsUnifiedMessagingServer(bVal); 
				c.WriteRefresh(); 
				fReturn = true; 
			} 
			catch (Exception ex) 
			{ 
				Trace.WriteLine("error: SetIsUnifiedMessagingServer exception: " + ex.Message, CATEGORY); 
			} 

			return fReturn; 
		}
		
		public static bool SetIsClientAccessServer(bool bVal) 
		{ 
			bool fReturn = false; 
			try 
			{ 
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance(); 
				c.SetIsClientAccessServer(bVal); 
				c.WriteRefresh(); 
				fReturn = true; 
			} 
			catch (Exception ex) 
			{ 
				Trace.WriteLine("error: SetIsClientAccessServer exception: " + ex.Message, CATEGORY); 
			} 

			return fReturn; 
		}

		/// <summary>
		/// Forwards Val unchanged to SetModExch, with no range check here.
		/// </summary>
		public static bool SetExchangeServer(int Val)
		{
			bool fReturn=false;
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetModExch(Val); 
				c.WriteRefresh();
				fReturn=true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetExchangeServer exception: "  + ex.Message,CATEGORY);
			}

			return fReturn;
		}
		
		/// <summary>
		/// Returns Environment.MachineName, the local NetBIOS computer name with no domain suffix.
		/// It does not touch the configuration.
		/// </summary>
		public static String GetHostDNSName()
		{
			return Environment.MachineName;
		}
		
		/// <summary>
		/// From here to the end each wrapper traces a failure and rethrows with throw;, which keeps
		/// the original stack trace, so callers must handle the exceptions themselves.
		/// </summary>
		public static int GetActionFlag(string id)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				return c.GetActionFlag(id);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: GetActionFlag exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		public static void SetActionFlag(string id,int val)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetActionFlag(id,val);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetActionFlag exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		/// <summary>
		/// Both out values come from the configuration call. If that call throws, the exception
		/// propagates, so the caller never reads values that were left unassigned.
		/// </summary>
		public static void GetMoveToExchangeUsernamePassword(out string user,out string password)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.GetMoveToExchangeUsernamePassword(out user,out password);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: GetMoveToExchangeUsernamePassword exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		/// <summary>
		/// The pair is handed over as given and committed with WriteRefresh. Failures are traced
		/// and rethrown.
		/// </summary>
		public static void SetMoveToExchangeUsernamePassword(string user,string password)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetMoveToExchangeUsernamePassword(user, password);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetMoveToExchangeUsernamePassword exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		/// <summary>
		/// Builds one DNS_Server value from both arguments so they are stored in a single call.
		/// server is assigned as given even when use_default is true.
		/// </summary>
		public static void SetDNSServer(bool use_default,string server)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				SelraNix.ML.MECS.DNS_Server d = new SelraNix.ML.MECS.DNS_Server();
				d.Use_Default = use_default;
				d.Name = server;
				c.SetDNSServer(d);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetDNSServer exception: "  + ex.Message,CATEGORY);
				throw;
			}

		}

		/// <summary>
		/// Puts all seven arguments into one Proxy_Settings object so the configuration receives
		/// them together. type and port are passed as raw ints without checks.
		/// </summary>
		public static void SetProxySettings(bool enabled,string address,int port,bool use_credentials,string username,string password,int type)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				SelraNix.ML.MECS.Proxy_Settings p = new SelraNix.ML.MECS.Proxy_Settings();
				p.Enabled = enabled;
				p.Address = address;
				p.Port = port;
				p.Use_Credentials = use_credentials;
				p.Username = username;
				p.Password = password;
				p.Type = type;
				c.SetProxySettings(p);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetProxySettings exception: "  + ex.Message,CATEGORY);
				throw;
			}

		}

		/// <summary>
		/// Passes the id and val pair unchanged to SetMoveToFolder and commits it.
		/// SetForwardToEmail below follows the same pattern.
		/// </summary>
		public static void SetMoveToFolder(string id,string val)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetMoveToFolder(id,val);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetMoveToFolder exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		public static void SetForwardToEmail(string id,string val)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetForwardToEmail(id,val);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetForwardToEmail exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		public static void SetIsUserQuarEnabled(bool val)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetIsUserQuarEnabled(val);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetIsUserQuarEnabled exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		/// <summary>
		/// val goes to the configuration unchecked, so zero or negative values are not rejected
		/// here.
		/// </summary>
		public static void SetMAXPerimeters(int val)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetMAXPerimeters(val);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetMAXPerimeters exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		public static void SetQuarSiteId(int iSiteId)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetQuarSiteId(iSiteId);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetQuarSiteId exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		/// <summary>
		/// Takes the site id together with the URL. SetQuarSiteId is a separate call, and neither
		/// method checks the other.
		/// </summary>
		public static void SetQuarURL(int iSiteId,string url)
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				c.SetQuarURL(iSiteId,url);
				c.WriteRefresh();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: SetQuarURL exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		/// <summary>
		/// Each of the last three getters reads through a fresh instance and returns the stored
		/// value directly. On failure it rethrows rather than giving a default.
		/// </summary>
		public static int	GetQuarSiteId()
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				return c.GetQuarSiteId();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: GetQuarSiteId exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		public static string	GetQuarVirtualDirName()
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				return c.GetQuarVirtualDirName();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: GetQuarVirtualDirName exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}

		public static string	GetQuarantineURL()
		{
			try
			{
				SelraNix.ML.MECS.IConfiguration c = SelraNix.ML.MECS.Configuration.CreateInstance();
				return c.GetQuarantineURL();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: GetQuarantineURL exception: "  + ex.Message,CATEGORY);
				throw;
			}
		}


	
	}

}
