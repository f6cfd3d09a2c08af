/*
 * Declares P/Invoke entry points into two native x64 libraries. PerimRes holds the lookup
 * ResolvePerimeterIPs calls, and SetupFeatureDetector holds parameterless functions returning int
 * or bool.
 */
using System;
using System.Runtime.InteropServices;

namespace Exchange2007Setup
{
	internal class PerimRes
	{

		/// <summary>
		/// Default marshaling sends the string as ANSI and each bool as a 4-byte Win32 BOOL. The
		/// caller frees the returned BSTR.
		/// </summary>
		[DllImport("PerimRes_x64.dll")]
		public static extern int GetMXRecordsList(string lpszDomainList, out int piCount, ref IntPtr bstrIPAddresses,
															out bool bLocalHostIsPerimeter, out bool bMultiplePerimeterServers);
	}




	public class SetupFeatureDetector
	{
		
		[DllImport("xs2knfo_x64.dll")]
		public static extern int xs2knfo_setuphlp_ise2k7orlater();
		
		[DllImport("xs2knfo_x64.dll")]
		public static extern bool xs2knfo_setuphlp_ise2k7_mailboxserver();
		
		
		[DllImport("xs2knfo_x64.dll")]
		public static extern bool xs2knfo_setuphlp_ise2k7_hubtransportserver();
		
		[DllImport("xs2knfo_x64.dll")]
		public static extern bool xs2knfo_setuphlp_ise2k7_edgeserver();
		
		[DllImport("xs2knfo_x64.dll")]
		public static extern bool xs2knfo_setuphlp_unifiedmessagingserver();
		
		[DllImport("xs2knfo_x64.dll")]
		public static extern bool xs2knfo_setuphlp_clientaccessserver();
		
	}
}
