using System;
using System.Runtime.InteropServices;

using LANDETRO.MimeCOM;


namespace LANDETRO.MimeCOM
{
	/// <summary>
	/// DLL importing {Mimecom.dll} class
	/// </summary>
	public class MimeLibrary
	{
		/// <summary>
		/// Create mimecom COM instance [32 bit]
		/// </summary>
		/// <param name="context">Window handle for the parent window</param>
		/// <returns>IMimeMessage</returns>
		[DllImport("mimecom.dll", EntryPoint = "CreateMimeMessage", PreserveSig = false)]
		[return: MarshalAs(UnmanagedType.Interface)]
		private static extern IMimeMessage CreateMimeMessage32(nint context);


		/// <summary>
		/// Temporary path [32 bit]
		/// </summary>
		/// <param name="TempPath"></param>
		/// <param name="context"></param>
		[DllImport("mimecom.dll", EntryPoint = "InitW", CharSet = CharSet.Unicode)]
		private static extern void InitW32(string TempPath, out nint context);


		/// <summary>
		/// Frees the storage [32 bit]
		/// </summary>
		/// <param name="context">Window handle for the parent window.</param>
		[DllImport("mimecom.dll", EntryPoint = "Uninit")]
		private static extern void Uninit32(nint context);


		/// <summary>
		/// Create mimecom COM instance [64 bit]
		/// </summary>
		/// <param name="context">Window handle for the parent window</param>
		/// <returns>IMimeMessage</returns>
		[DllImport("mimecom_x64.dll", EntryPoint = "CreateMimeMessage", PreserveSig = false)]
		[return: MarshalAs(UnmanagedType.Interface)]
		private static extern IMimeMessage CreateMimeMessage64(nint context);


		/// <summary>
		/// Temporary path [64 bit]
		/// </summary>
		/// <param name="TempPath"></param>
		/// <param name="context"></param>
		[DllImport("mimecom_x64.dll", EntryPoint = "InitW", CharSet = CharSet.Unicode)]
		private static extern void InitW64(string TempPath, out nint context);


		/// <summary>
		/// Frees the storage [64 bit]
		/// </summary>
		/// <param name="context">Window handle for the parent window.</param>
		[DllImport("mimecom_x64.dll", EntryPoint = "Uninit")]
		private static extern void Uninit64(nint context);


		/// <summary>
		/// Ignores context and always returns a new managed MimeMessageClass. The native
		/// CreateMimeMessage imports above are not called by any of these three public methods.
		/// </summary>
		public static IMimeMessage CreateMimeMessage(nint context)
		{
			return new MimeMessageClass();
		}


		/// <summary>
		/// Only sets context to IntPtr.Zero. TempPath is never read, and no native InitW runs.
		/// </summary>
		public static void InitW(string TempPath, out nint context)
		{
			context = IntPtr.Zero;
		}


		/// <summary>
		/// Has no effect for any context value, including the zero that InitW hands out.
		/// </summary>
		public static void Uninit(nint context)
		{

		}
	}
}
