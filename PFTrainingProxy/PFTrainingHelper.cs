/*
 * Exposes a COM class that forwards calls to a remote IPublicFolderTraining object through .NET
 * Remoting. init must succeed first: it registers an IPC or TCP channel, chosen by the URL scheme,
 * and stores a proxy in pftrain, which scannow and test then call. Each method catches exceptions
 * and returns s_ok or s_fail rather than throwing to the COM caller.
 */
using System;
using System.Runtime.Remoting;



using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using SelraNix.ML.AST.WdPFolders.Base;
using System.Runtime.Remoting.Services;

namespace PFTrainingProxy
{
    [Guid("94059927-594D-4173-88F9-BBB613A3C17F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class PFTrainingHelper : IPFTrainingHelper
    {
        private const uint s_ok = 0;
        private const uint s_fail = 0x80004005;

        /// <summary>
        /// Null until init succeeds; once set, any further init call on this instance returns
        /// s_fail.
        /// </summary>
        IPublicFolderTraining pftrain = null;
        string url;



        public PFTrainingHelper()
        {

            
        }

        private  void createPFTrain(string url)
        {
            
            try
            {
                // Lowercased only for the scheme check; the unchanged url is what GetObject
                // receives.
                string ustr = url.ToLower();

                IChannel ch = null;

                if (ustr.StartsWith("ipc"))
                {
                    ch = new System.Runtime.Remoting.Channels.Ipc.IpcChannel();
                }
                else
                {
                    ch = new System.Runtime.Remoting.Channels.Tcp.TcpChannel();
                }
                // Errors from channel creation or registration are swallowed, so the proxy below
                // is still created.
                ChannelServices.RegisterChannel(ch, false);


            }
            catch { }
            pftrain = (IPublicFolderTraining)
            Activator.GetObject(typeof(IPublicFolderTraining), url);

        }

        public uint init(string url)
        {
            if (pftrain != null)
                return s_fail;
            try
            {
                createPFTrain(url);
                this.url = url;

                return s_ok;
            }
            catch (Exception)
            {
                pftrain = null;
                return s_fail;
            }
            
        }

        public uint scannow()
        {
            try
            {
                // If init has not succeeded, pftrain is null; the resulting exception is caught
                // here and reported as s_fail.
                pftrain.ScanNow();
            }
            catch (Exception)
            {
                return s_fail;
            }

            return s_ok;
        }

        public uint test()
        {
            try
            {
                // A false result and any exception, including an unset pftrain, both end as
                // s_fail.
                bool rc =  pftrain.TestConfig();
                if (rc)
                    return s_ok;
                else
                    return s_fail;
            }
            catch (Exception)
            {
            }

            return s_fail;
        }
    }
}
