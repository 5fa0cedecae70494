using System.Security.Cryptography;
using System.Text;

namespace TaskMining.Queue.Hashing.HashingEngine
{
    public class HashFunction
    {
        public static readonly string DefaultHashAlgo = "SHA256";
        private static HashFunction _instance;
        private static readonly object SyncRoot = new object();

        private readonly string _salt;
        private readonly HashAlgorithm _algorithm;

        public string AlgorithmName { get; private set; }

        private HashFunction(string name, string salt)
        {
            _algorithm = CreateHashAlgorithm(name);
            AlgorithmName = name;
            _salt = salt;
        }

        public string ComputeHash(string inputString)
        {
            byte[] digestBytes;
            lock (_algorithm)
            {
                digestBytes = _algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString + _salt));
            }

            var builder = new StringBuilder();
            foreach (var digestByte in digestBytes)
            {
                builder.Append(digestByte.ToString("X2"));
            }

            return builder.ToString();
        }

        public static HashFunction GetInstance(string algorithmName, string salt)
        {
            if (_instance == null)
            {
                lock (SyncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new HashFunction(algorithmName, salt);
                    }
                }
            }

            return _instance;
        }

        private HashAlgorithm CreateHashAlgorithm(string algorithm)
        {
            switch (algorithm.ToUpper())
            {
                case "SHA256":
                    return SHA256.Create();
                case "SHA512":
                    return SHA512.Create();
                default:
                    throw new Exception.HashAlgorithmNotFoundException("Hashing algorithm doesn't support");
            }
        }
    }
}
