namespace SelraNix.ML.Quar
{
    /// <summary>
    /// Schema versions that need an upgrade step. A database records 2 when it was made without
    /// tuple indexes and 33 when it is new, so each value lies between those.
    /// </summary>
    public enum QuarSchemaVersion
    {
        Win2003 = 2,
        Win2008R1GA = 3,
        Win2008R2Alpha = 4
    }
}
