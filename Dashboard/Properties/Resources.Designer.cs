namespace Dashboard.Properties {
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, images, etc.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("Dashboard.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }
        
        private static string GetString(string name) {
            return ResourceManager.GetString(name, resourceCulture);
        }
        
        private static global::System.Drawing.Bitmap GetBitmap(string name) {
            return (global::System.Drawing.Bitmap)ResourceManager.GetObject(name, resourceCulture);
        }
        
        internal static global::System.Drawing.Bitmap ArrowUp { get { return GetBitmap("ArrowUp"); } }
        internal static global::System.Drawing.Bitmap Question { get { return GetBitmap("Question"); } }
        internal static global::System.Drawing.Bitmap Started { get { return GetBitmap("Started"); } }
        internal static global::System.Drawing.Bitmap Stopped { get { return GetBitmap("Stopped"); } }
        internal static string Full_Email { get { return GetString("Full_Email"); } }
        internal static string HideFilters { get { return GetString("HideFilters"); } }
        internal static string INBOUND { get { return GetString("INBOUND"); } }
        internal static string Incoming_email { get { return GetString("Incoming_email"); } }
        internal static string MANATTENDANTNOTRUNNING { get { return GetString("MANATTENDANTNOTRUNNING"); } }
        internal static string OUTBOUND { get { return GetString("OUTBOUND"); } }
        internal static string Outgoing_email { get { return GetString("Outgoing_email"); } }
        internal static string ShowFilters { get { return GetString("ShowFilters"); } }
        internal static string SMTP_Data { get { return GetString("SMTP_Data"); } }
        internal static string SPAM_email { get { return GetString("SPAM_email"); } }
        internal static string _SPAM { get { return GetString("_SPAM"); } }
        internal static string MONDAY { get { return GetString("MONDAY"); } }
        internal static string TUESDAY { get { return GetString("TUESDAY"); } }
        internal static string WEDNESDAY { get { return GetString("WEDNESDAY"); } }
        internal static string THURSDAY { get { return GetString("THURSDAY"); } }
        internal static string FRIDAY { get { return GetString("FRIDAY"); } }
        internal static string SATURDAY { get { return GetString("SATURDAY"); } }
        internal static string SUNDAY { get { return GetString("SUNDAY"); } }
    }
}
