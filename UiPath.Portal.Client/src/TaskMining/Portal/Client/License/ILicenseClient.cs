/*
 * Exposes the license and account license API resources as two properties.
 */
namespace TaskMining.Portal.Client.License
{
    public interface ILicenseClient 
    {
        ILicenseApiResource Licences { get; }
        
        IAccountLicenseApiResource AccountLicences { get; }
    }
}
