namespace StopList
{
    /// <summary>
    /// Whether the licence check passed. The plug-in's start sets it once; while it is false the
    /// notifiers neither queue nor send anything.
    /// </summary>
    public static class LicenseGate
    {
        public static bool IsActive { get; internal set; }
    }
}
