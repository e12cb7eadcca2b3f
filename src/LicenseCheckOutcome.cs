/*
 * Enumerates three outcomes: Valid, Invalid and Unavailable.
 */
namespace StopList
{
    public enum LicenseCheckOutcome
    {
        Valid,
        Invalid,
        Unavailable
    }
}
