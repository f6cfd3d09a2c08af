/*
 * Declares P/Invoke bindings into reports.dll that produce digest XML for an administrator or for
 * one user from a shared context structure. Matching Free functions take the same structures back,
 * and a separate pair fetches and releases a user list. Structures go by ref so the native side
 * can write the xmlData pointers back into them.
 */
using System;
using System.Runtime.InteropServices;

namespace MEDigest
{
    internal static class DigestInterop
	{	
		

		//REPORTS.DLL mapping
		#region DLL mapping
		#region GetAdminDigestXML
		[DllImport("reports.dll")]
		public static extern int GetAdminDigestXML(ref DigestContextStructure lpDigestContextStructure, ref AdminData lpAdminData);
		#endregion

		#region GetUserDigestXML
		[DllImport("reports.dll")]
		public static extern int GetUserDigestXML(ref DigestContextStructure lpDigestContextStructure, ref UserData lpUserData);
		#endregion

		#region FreeUserDigestData
		[DllImport("reports.dll")]
		public static extern int FreeUserDigestData(ref UserData lpUserData);
		#endregion

		#region FreeAdminDigestData
		[DllImport("reports.dll")]
		public static extern int FreeAdminDigestData(ref AdminData lpAdminData);
		#endregion

		
		#region GetUserList
		/// <summary>
		/// The list comes back as a raw pointer rather than a marshalled string; FreeUserList takes
		/// a pointer of this kind.
		/// </summary>
		[DllImport("reports.dll")]
		public static extern IntPtr GetUserList(bool bIncludeUsers, [MarshalAs(UnmanagedType.LPWStr)] string lpcwUsersList);
		#endregion

		#region FreeUserList
		[DllImport("reports.dll")]
		public static extern void FreeUserList(IntPtr userListPtr);
		#endregion

		#endregion
	
		#region Structures

		// Structures used by the REPORTS.DLL functions

        public struct AdminData
        {
            public IntPtr xmlData;
        }

        /// <summary>
        /// C# structs default to sequential layout, so field order and types must match the native
        /// structure exactly.
        /// </summary>
        public struct DigestContextStructure
        {
            public double dStartDate;
            public double dEndDate;
			/// <summary>
			/// U1 marshals each Boolean as one byte instead of the default four-byte Win32 BOOL.
			/// </summary>
			[MarshalAs(UnmanagedType.U1)]
            public Boolean bSpamList;
			[MarshalAs(UnmanagedType.U1)]
            public Boolean bIncludeUsers;
			[MarshalAs(UnmanagedType.U1)]
            public Boolean bSpamDistribution;
			[MarshalAs(UnmanagedType.U1)]
			public Boolean bTotals;
            /// <summary>
            /// Marshalled as a pointer to a null-terminated UTF-16 string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
			public string lpUserList;
        }

		public struct UserData
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string userAddress;
			
			public IntPtr xmlData;
		}
	#endregion

	}
}
