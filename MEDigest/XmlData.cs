using System;
using System.Xml;

using System.Diagnostics;

using LANDETRO.Common;

namespace MEDigest
{
	/// <summary>
	/// Manages the digest XML data stored in matching XML files
	/// </summary>
	[Serializable]
	internal class XmlData
	{   
		#region Constants
		private const string CATEGORY = "MEDigest";

		/// <summary>
		/// Every returned fragment is re-wrapped in a DIGEST root, so callers always get a
		/// one-recipient document with the same shape as the stored file.
		/// </summary>
		private const string	ROOTXML			= "<DIGEST>{0}</DIGEST>";
		private const string	XPATH_RECIPIENT	= "DIGEST/RECIPIENT";
		private const string	FILE_EXT		= ".xml";
		#endregion
		
		#region Members
		string			m_sFilePath;
		string			m_sFileAdmin;
		string			m_sFileUser;
		
		XmlDocument	m_xmldoc;

		XmlNodeList	m_nodeUsers;
		int 		m_iUser;
		#endregion

		#region Constructor
		public XmlData(string sFilePath, string sFileAdmin, string sFileUser)
		{
			m_sFilePath = sFilePath.Trim();
			m_sFileAdmin = sFileAdmin.Trim();
			m_sFileUser = sFileUser.Trim();

			m_xmldoc = new XmlDocument();
			// Setting the resolver to null stops Load from fetching external DTDs or entities
			// referenced by the digest files.
			m_xmldoc.XmlResolver = null;
		}
		#endregion
		#region Public Methods

		/// <summary>
		/// Returns the administrator XML data
		/// </summary>
		/// <returns>A <code>string</code> with the administrator data 
		/// XML structure.</returns>
		public string GetAdministratorData()
		{
			try 
			{
				// The file name is the path, base name and extension joined directly, so sFilePath
				// must already end with a separator.
				m_xmldoc.Load(m_sFilePath + m_sFileAdmin + FILE_EXT);
				Trace.WriteLine("Administrator file opened successfully.", CATEGORY);
				XmlNode xmlnodeAdmin = m_xmldoc.SelectSingleNode(XPATH_RECIPIENT);
				if(xmlnodeAdmin != null)
				{
					return String.Format(ROOTXML, xmlnodeAdmin.OuterXml);
				}
				else 
				{
					Trace.WriteLine("No administrator node found in" + 
										" administrator file!", CATEGORY);
					// Null means either a failed load or a missing RECIPIENT node; callers cannot
					// tell the two apart.
					return null;
				}
			}
			catch (Exception ex) 
			{
                DebugHelper.LogError(ex, CATEGORY);
				return null;
			}
		}


		/// <summary>
		/// Returns the first user(s) XML data
		/// </summary>
		/// <param name="sAddress">The email address of the first user</param>
		/// <returns>If more user nodes are found, returns a <code>string</code> 
		/// with the first user data XML structure. If no user node is found, 
		/// return a null value.</returns>
		public string GetFirstUserData(out string sAddress)
		{
			sAddress = null;
			try
			{
				m_xmldoc.Load(m_sFilePath + m_sFileUser + FILE_EXT);
				Trace.WriteLine("User file opened successfully.", CATEGORY);
				// The user node list is cached here and GetNextUserData walks it, so this method
				// must run first and again after any reload.
				m_nodeUsers = m_xmldoc.SelectNodes(XPATH_RECIPIENT);
			} 
			catch (Exception ex) 
			{
                DebugHelper.LogError(ex, CATEGORY);
				return null;
			}
			try 
			{
				Trace.WriteLine("Getting first user data...", CATEGORY);
				if(m_nodeUsers.Count > 0) 
				{
					m_iUser = 0;
					XmlNode xmlnodeUser	= m_nodeUsers[m_iUser];
					// A recipient node without an address attribute throws here and the method
					// returns an empty string rather than null.
					sAddress = xmlnodeUser.Attributes["address"].Value;

					Trace.WriteLine("First user data obtained...", CATEGORY);
					return String.Format(ROOTXML, xmlnodeUser.OuterXml);
				} 
				else 
				{
					Trace.WriteLine("No user nodes found in user file!", CATEGORY);
					return null;
				}
			}
			catch (Exception ex) 
			{
                DebugHelper.LogError(ex, CATEGORY);
				// An empty string marks a bad node, while null marks a failed load or no users, so
				// callers can tell them apart.
				return "";
			}
		}

		/// <summary>
		/// Returns the next user(s) XML data
		/// </summary>
		/// <param name="sAddress">The email address of the next user</param>
		/// <returns>If more user nodes are found, returns a <code>string</code> 
		/// with the next user data XML structure. If no user node is found, 
		/// return a null value.</returns>
		public string GetNextUserData(out string sAddress)
		{
			sAddress = null;
			try 
			{
				// The index advances even when the current node fails, so a bad entry is skipped
				// on the next call instead of repeating.
				m_iUser++;
				// Before GetFirstUserData has loaded users the cached list is null, and this
				// throws into the catch, which returns an empty string.
				if(m_iUser < m_nodeUsers.Count) 
				{
					XmlNode xmlnodeUser	= m_nodeUsers[m_iUser];
					sAddress = xmlnodeUser.Attributes["address"].Value;

					return String.Format(ROOTXML, xmlnodeUser.OuterXml);
				} 
				else 
				{
					return null;
				}
			}
			catch (Exception ex) 
			{
                DebugHelper.LogError(ex, CATEGORY);
				return "";
			}
		}
		#endregion
	}
}
