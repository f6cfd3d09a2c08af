using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using SelraNix.ML;
using SelraNix.ML.MiddleMan;
using SelraNix.ML.QAS;

namespace ML.Svc
{
	/// <summary>
	/// Hands scanned items to the action plug-ins, as the scanning engine does. An item is a raw
	/// message "name.eml" in the middle queue with its properties in "name.props" beside it; the
	/// queue is polled every second. The item is built from the properties (with the raw file's
	/// name), each plug-in processes it in the configured order, and its properties afterwards are
	/// written to "name.processed" in place of "name.props".
	/// </summary>
	internal class ActionPipeline
	{
		private const string CATEGORY = "MLHost.Pipeline";

		private readonly string m_queue;
		private readonly List<IPlugin> m_plugins;
		private readonly Timer m_timer;
		private int m_busy;

		public ActionPipeline( string queue, List<IPlugin> plugins )
		{
			m_queue = queue;
			m_plugins = plugins;
			Directory.CreateDirectory( queue );
			m_timer = new Timer( Poll, null, 1000, 1000 );
		}

		private void Poll( object state )
		{
			if( Interlocked.Exchange( ref m_busy, 1 ) == 1 )
				return;
			try
			{
				string[] items = Directory.GetFiles( m_queue, "*.props" );
				Array.Sort( items, StringComparer.Ordinal );
				foreach( string props in items )
					Process( props );
			}
			catch( Exception e )
			{
				Trace.WriteLine( "ERROR: " + e, CATEGORY );
			}
			finally
			{
				m_busy = 0;
			}
		}

		private void Process( string props )
		{
			Item item = new Item( new PropertyBag( props ) );
			if( !item.Properties.ContainsKey( ItemSchema.PROPID_ItemRawDataFile ) )
				item.Properties[ ItemSchema.PROPID_ItemRawDataFile ] = Path.GetFileNameWithoutExtension( props ) + ".eml";
			Trace.WriteLine( "Processing " + props, CATEGORY );

			foreach( IPlugin plugin in m_plugins )
			{
				PluginFlags flags = PluginFlags.PLUGIN_NONE;
				try
				{
					if( !plugin.ProcessItem( item, new Hashtable(), ref flags ) )
						Trace.WriteLine( plugin.GetType().Name + " failed on " + props, CATEGORY );
				}
				catch( Exception e )
				{
					Trace.WriteLine( "ERROR: " + plugin.GetType().Name + ": " + e, CATEGORY );
				}
			}
			PropertyBag.Save( Path.ChangeExtension( props, ".processed" ), item.Properties );
			File.Delete( props );
		}

		public void Stop()
		{
			m_timer.Dispose();
			while( Interlocked.Exchange( ref m_busy, 1 ) == 1 )
				Thread.Sleep( 100 );
			foreach( IPlugin plugin in m_plugins )
				plugin.Uninit();
		}
	}
}
