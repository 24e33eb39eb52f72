using System;

namespace CysaRa
{
    // A package key: its id and the RSA modulus and exponent, given as base64.
    internal sealed class VaultKey
    {
        internal readonly string Id;
        internal readonly byte[] Modulus;
        internal readonly byte[] Exponent;
        internal VaultKey(string id, string modulus, string exponent)
        {
            Id = id;
            // A string that is not valid base64 makes FromBase64String throw, so the key is never
            // built.
            Modulus = Convert.FromBase64String(modulus);
            Exponent = Convert.FromBase64String(exponent);
        }
    }

    // A delivery file: the key and algorithm it is signed with, the manifest and its signature.
    internal sealed class VaultEnvelope
    {
        internal int Format;
        /// <summary>
        /// Key and Alg start empty rather than null; Manifest and Signature start null until set.
        /// </summary>
        internal string Key = "";
        internal string Alg = "";
        internal byte[] Manifest;
        internal byte[] Signature;
    }
}
