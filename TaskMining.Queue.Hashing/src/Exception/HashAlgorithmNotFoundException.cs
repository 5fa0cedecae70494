/*
 * Exception type used to signal that a requested hash algorithm could not be found, with the three
 * standard exception constructors.
 */
using System;

namespace TaskMining.Queue.Hashing.Exception
{
    public class HashAlgorithmNotFoundException : System.Exception
    {
        public HashAlgorithmNotFoundException() : base() { }
        public HashAlgorithmNotFoundException(string message) : base(message) { }
        public HashAlgorithmNotFoundException(string message, System.Exception inner) : base(message, inner) { }
    }
}
