/*
 * Defines an enumeration with three named modes for the quarantine web helpers.
 */
namespace SelraNix.Web.Quarantine.Helpers
{
    public enum ScrubberMode { Normal, Print, NoImages }

}
