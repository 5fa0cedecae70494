/*
 * Hashing settings: the languages, the algorithm name, the salt, and flags for hashing additional
 * CSV fields and selectors.
 */
namespace TaskMining.Queue.Hashing.Models
{
    public class HashingConfig
    {
        public string[] Lang { get; set; }
        public string HashAlgorithm { get; set; }
        public string Salt { get; set; }
        public bool AdditionalFieldsCsvHashing { get; set; }

        public bool HashSelector { get; set; }
    }
}
