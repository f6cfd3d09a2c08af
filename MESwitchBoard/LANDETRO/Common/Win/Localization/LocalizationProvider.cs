using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace LANDETRO.Common.Win.Localization
{
    /// <summary>
    /// Where the culture a program applies comes from first.
    /// </summary>
    public enum LocalizationOrder
    {
        Product
    }

    /// <summary>
    /// Applies a product's UI culture to the calling thread.
    /// </summary>
    public class LocalizationProvider
    {
        private const string CATEGORY = "Localization";

        /// <summary>
        /// Sets the thread's UI culture to the named one. A name this system does not know leaves
        /// the culture as it was and returns false.
        /// </summary>
        public bool ApplyCulture(string productCode, string cultureName, LocalizationOrder order)
        {
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureName);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("{0}: culture {1} not applied: {2}", productCode, cultureName, ex.Message), CATEGORY);
                return false;
            }
        }
    }
}
