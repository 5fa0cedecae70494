/*
 * Groups the encryption fields attached to a dataset's metadata: IV, key salt length, key version
 * and encrypted key.
 */
namespace TaskMining.Portal.Client.TaskMining.Models.Dataset
{
    public class DatasetEncryptionSettings
    {
        public string Iv { get; set; }

        public int KeySaltLength { get; set; }

        public string KeyVersion { get; set; }

        public string KeyEncrypted { get; set; }
    }
}
