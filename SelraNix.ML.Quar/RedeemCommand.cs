/*
 * Trace helpers that write to the "Quar" category, with warnings and errors prefixed by their
 * level.
 */
using System.Diagnostics;
using MEC.NotificationServices;
using ESE;

namespace SelraNix.ML.Quar
{
	internal class RedeemCommand
	{
		private static string _cat = "Quar";

		private static void debug(string msg)
		{
		    Trace.WriteLine(msg, _cat);
		}

		private static void warning(string msg)
		{
		    Trace.WriteLine("warning:" +msg, _cat);
		}
		
		private static void error(string msg)
		{
			Trace.WriteLine("error:" + msg, _cat);
		}
	}
}
