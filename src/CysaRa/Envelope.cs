using System;

namespace CysaRa
{
    // A signing key that Vault.cs verifies packs against; modulus and exponent
    // are given in Base64.
    internal sealed class VaultKey
    {
        internal readonly string Id;
        internal readonly byte[] Modulus;
        internal readonly byte[] Exponent;

        internal VaultKey(string id, string modulus, string exponent)
        {
            Id = id;
            // Throws FormatException on text that is not Base64, so a bad key fails when built.
            Modulus = Convert.FromBase64String(modulus);
            Exponent = Convert.FromBase64String(exponent);
        }
    }

    /// <summary>
    /// A signed pack: Key names the VaultKey by Id, Alg the signature method, and Signature covers
    /// Manifest.
    /// </summary>
    internal sealed class VaultEnvelope
    {
        internal int Format;
        internal string Key = "";
        internal string Alg = "";
        internal byte[] Manifest;
        internal byte[] Signature;
    }
}
