namespace E2007Install {
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("E2007Install.resources", typeof(resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }
        
        internal static string ConnectivitySubTitle { get { return ResourceManager.GetString("ConnectivitySubTitle", resourceCulture); } }
        internal static string ConnectivityTitle { get { return ResourceManager.GetString("ConnectivityTitle", resourceCulture); } }
        internal static string DANOIIS { get { return ResourceManager.GetString("DANOIIS", resourceCulture); } }
        internal static string DASAFORWARDEMAIL { get { return ResourceManager.GetString("DASAFORWARDEMAIL", resourceCulture); } }
        internal static string DASAMOVEEXCHANGESUB { get { return ResourceManager.GetString("DASAMOVEEXCHANGESUB", resourceCulture); } }
        internal static string DASAMOVEJUNK { get { return ResourceManager.GetString("DASAMOVEJUNK", resourceCulture); } }
        internal static string DASAQUARANTINE { get { return ResourceManager.GetString("DASAQUARANTINE", resourceCulture); } }
        internal static string DASASAVEDISK { get { return ResourceManager.GetString("DASASAVEDISK", resourceCulture); } }
        internal static string DASATAG { get { return ResourceManager.GetString("DASATAG", resourceCulture); } }
        internal static string DASELECTVALIDEMAIL { get { return ResourceManager.GetString("DASELECTVALIDEMAIL", resourceCulture); } }
        internal static string DASELECTVALIDFOLDER { get { return ResourceManager.GetString("DASELECTVALIDFOLDER", resourceCulture); } }
        internal static string DAVDIRFAILED { get { return ResourceManager.GetString("DAVDIRFAILED", resourceCulture); } }
        internal static string DNSSERVERPAGE_DNSQUERYFAIL { get { return ResourceManager.GetString("DNSSERVERPAGE_DNSQUERYFAIL", resourceCulture); } }
        internal static string DNSSERVERPAGE_DNSQUERYSUCCESS { get { return ResourceManager.GetString("DNSSERVERPAGE_DNSQUERYSUCCESS", resourceCulture); } }
        internal static string DNSSPECIFYSERVER { get { return ResourceManager.GetString("DNSSPECIFYSERVER", resourceCulture); } }
        internal static string DNSSubTitle { get { return ResourceManager.GetString("DNSSubTitle", resourceCulture); } }
        internal static string DNSTitle { get { return ResourceManager.GetString("DNSTitle", resourceCulture); } }
        internal static string DefaultActionSubTitle { get { return ResourceManager.GetString("DefaultActionSubTitle", resourceCulture); } }
        internal static string DefaultActionTitle { get { return ResourceManager.GetString("DefaultActionTitle", resourceCulture); } }
        internal static string M2EAUTHENTICATIONFAILED { get { return ResourceManager.GetString("M2EAUTHENTICATIONFAILED", resourceCulture); } }
        internal static string M2EFAILEDCREATEUSER { get { return ResourceManager.GetString("M2EFAILEDCREATEUSER", resourceCulture); } }
        internal static string M2EFAILEDSETTINGACCESS { get { return ResourceManager.GetString("M2EFAILEDSETTINGACCESS", resourceCulture); } }
        internal static string M2EINVALIDUSERDOMAINFORMAT { get { return ResourceManager.GetString("M2EINVALIDUSERDOMAINFORMAT", resourceCulture); } }
        internal static string M2EMACONFIRMDELETE { get { return ResourceManager.GetString("M2EMACONFIRMDELETE", resourceCulture); } }
        internal static string M2EMAFAILEDDELETE { get { return ResourceManager.GetString("M2EMAFAILEDDELETE", resourceCulture); } }
        internal static string M2EMRACONFIRMDELETE { get { return ResourceManager.GetString("M2EMRACONFIRMDELETE", resourceCulture); } }
        internal static string M2EMRAEXISTS { get { return ResourceManager.GetString("M2EMRAEXISTS", resourceCulture); } }
        internal static string M2EMRAFAILEDDELETE { get { return ResourceManager.GetString("M2EMRAFAILEDDELETE", resourceCulture); } }
        internal static string M2EPASSWORDEMPTY { get { return ResourceManager.GetString("M2EPASSWORDEMPTY", resourceCulture); } }
        internal static string M2EPERMISSIONSUCCESS { get { return ResourceManager.GetString("M2EPERMISSIONSUCCESS", resourceCulture); } }
        internal static string M2EUSERDOESNOTEXIST { get { return ResourceManager.GetString("M2EUSERDOESNOTEXIST", resourceCulture); } }
        internal static string M2EUSEREMPTY { get { return ResourceManager.GetString("M2EUSEREMPTY", resourceCulture); } }
        internal static string PRXCONFIGURESERVER { get { return ResourceManager.GetString("PRXCONFIGURESERVER", resourceCulture); } }
        internal static string SMTPSPECIFYSERVER { get { return ResourceManager.GetString("SMTPSPECIFYSERVER", resourceCulture); } }
        internal static string SMTPServersSubtitle { get { return ResourceManager.GetString("SMTPServersSubtitle", resourceCulture); } }
        internal static string SMTPServersTitle { get { return ResourceManager.GetString("SMTPServersTitle", resourceCulture); } }
        internal static string WantToQuit { get { return ResourceManager.GetString("WantToQuit", resourceCulture); } }
        internal static string WizardHeading { get { return ResourceManager.GetString("WizardHeading", resourceCulture); } }
    }
}
