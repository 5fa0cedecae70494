/*
 * A named, versioned public key whose key material is held as an XML string; delivered inside
 * UploadStartResponse.
 */
namespace UiPath.Portal.Client.TaskMining.Models
{
    public class OrganizationPublicKey
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string PubKeyXml { get; set; }
    }
}
