/*
 * Body for TaskMiningStudyResource.GetPublicKeyAsync: an encrypted key with its version and salt
 * length.
 */
namespace UiPath.Portal.Client.TaskMining.Models
{
    public class StudyPublicKeyRequest
    {
        public string EncryptedKey { get; set; }
        public string Version { get; set; }
        public int SaltLength { get; set; }
    }
}
