using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using LANDETRO.Utils;
using System.Web;
using System.Configuration;

namespace SelraNix.Web.Quarantine.Helpers
{
	/// <summary>
	/// Helper class for quickly scrubbing the contents of a stream.
	/// </summary>
    public class ScrubHelper : IDisposable
    {
        private const string _cat = "WebScrubber";

        private CHTMLScrubberClass scrubber;

        public ScrubHelper()
            : this(ScrubberMode.Normal)
        {
        }

        public ScrubHelper(ScrubberMode mode)
        {
            try
            {
                // Needs HttpContext.Current, so this can only be constructed while handling a
                // request.
                string appDir = HttpContext.Current.Request.PhysicalApplicationPath;
                // The ScrubberSettingsDir app setting must be present, since Path.Combine throws
                // on null and only COM errors are caught below.
                string profileDir = Path.Combine(appDir, ConfigurationManager.AppSettings["ScrubberSettingsDir"]);

                string memConfigFile = Path.Combine(profileDir, "registrykey_web.ini");
                string configFile = "";

                switch (mode)
                {
                    case ScrubberMode.Normal:
                        configFile = Path.Combine(profileDir, "scrubber.xml");
                        break;
                    case ScrubberMode.Print:
                        configFile = Path.Combine(profileDir, "scrubber_print.xml");
                        break;
                    case ScrubberMode.NoImages:
                        configFile = Path.Combine(profileDir, "scrubber_noimages.xml");
                        break;
                }

                Trace.WriteLine("Configuring scrubber from: " + configFile + " and: " + memConfigFile, _cat);
                scrubber = new CHTMLScrubberClass();
                scrubber.Config(configFile, memConfigFile);
            }
            catch (COMException ex)
            {
                Trace.WriteLine("Error: Error configuring scrubber: " + ex.Message, _cat);
                // Disposing here leaves the scrubber null, so every later ScrubStream call returns
                // false instead of using a half-configured object.
                this.Dispose(); // no scrubber if error
            }
        }

		/// <summary>
		/// Scrubs a stream to another stream.
		/// </summary>
		/// <param name="inStream">The input stream.</param>
		/// <param name="outStream">The output stream.</param>
		/// <param name="result">Indicates if the scrub operation made any modification or not.</param>
		/// <returns>Whether the operation was successful or not.</returns>
        public bool ScrubStream(Stream inStream, Stream outStream, out bool result)
        {
            // The out value must be set before any return, so every failure path reports no
            // modification.
            result = false;

            if (scrubber == null)
                return false;

            try
            {
                Trace.WriteLine("Scrubbing...", _cat);
                var input = new StreamHelper.ManagedIStream(inStream);
                var output = new StreamHelper.ManagedIStream(outStream);
                int scrubResult = scrubber.ScrubSpec(input, output, String.Empty);
                Trace.WriteLine("OK, scrubbed: " + scrubResult, _cat);
                // A nonzero count from ScrubSpec means the content was changed.
                result = (scrubResult != 0);

                return true;
            }
            catch (COMException ex)
            {
                Trace.WriteLine("Error: COM error: " + ex.Message, _cat);
                return false;
            }
            catch (IOException ex)
            {
                Trace.WriteLine("Error: IO error: " + ex.Message, _cat);
                return false;
            }
        }

		/// <summary>
		/// Performs cleanup operations related to the scrubber.
		/// </summary>
		/// <remarks>
		/// This methods is typically called when done scrubbing, but also gets called
		/// if an error occurs while configuring the scrubber so that the class will not
		/// try to scrub stuff even if you try to.
		/// </remarks>
        public void Dispose()
        {
            if (scrubber != null)
            {
                // Strip any extra references to the COM object to ensure GC will clean it up
                while (Marshal.IsComObject(scrubber) && Marshal.ReleaseComObject(scrubber) > 0) ;
                // Clearing the field makes repeated Dispose calls harmless and makes ScrubStream
                // refuse to scrub.
                scrubber = null;
            }

            GC.SuppressFinalize(this);
        }

        ~ScrubHelper()
        {
            // The finalizer runs only when Dispose was never called, because Dispose suppresses
            // finalization.
            this.Dispose();
        }
    }
}
