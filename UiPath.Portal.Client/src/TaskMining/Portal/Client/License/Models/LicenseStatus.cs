/*
 * Possible license states: valid, grace period, expired or disabled.
 */
namespace TaskMining.Portal.Client.License.Models
{
    public enum LicenseStatus
    {
        VALID,
        GRACE_PERIOD,
        EXPIRED,
        DISABLED,
    }
}
