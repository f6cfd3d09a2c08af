using System;
using System.Collections;

namespace SelraNix.ML.QAS
{
	/// <summary>
	/// The host that runs the action plug-ins. Plug-ins only keep it.
	/// </summary>
	public interface IHost
	{
	}

	/// <summary>
	/// What a plug-in tells the host about an item it processed.
	/// </summary>
	[Flags]
	public enum PluginFlags
	{
		PLUGIN_NONE				= 0,
		DOESNT_NEED_RAW_DATA	= 0x1
	}

	/// <summary>
	/// An action plug-in: Init once, ProcessItem for each item, Uninit on exit.
	/// </summary>
	public interface IPlugin
	{
		bool Init( IHost Host );

		bool ProcessItem( Item item, Hashtable infringedRules, ref PluginFlags flags );

		bool Uninit();
	}
}
