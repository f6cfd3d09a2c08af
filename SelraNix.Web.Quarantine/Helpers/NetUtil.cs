using System;
using System.Configuration;

namespace SelraNix.Web.Quarantine.Helpers
{
	public static class NetUtil
	{
		/// <summary>
		/// The NetBIOS name of a domain, given by its DNS name, or of this machine's domain for
		/// null: the first label of the DNS name, as domains are usually named, or the machine's
		/// own name outside a domain.
		/// </summary>
		public static string GetMachineNetBiosDomain(string dnsDomainName)
		{
			if (dnsDomainName == null)
			{
				try
				{
					dnsDomainName = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
				}
				catch (Exception)
				{
					return Environment.MachineName;
				}
			}
			return dnsDomainName.Split('.')[0].ToUpperInvariant();
		}
	}
}
