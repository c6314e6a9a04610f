/*
 * Declares one card content entry holding an association ID and reference with container,
 * public-key, private-key and certificate objects plus the decoded key and certificate;
 * contentFlags takes combinable P11ContentEntryFlags bits.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace HSPKCS11Utils
{
    public interface IP11CardContentEntry
    {
        object associationReference { get; set; }
        byte[] associationID { get; set; }
        P11ContentEntryFlags contentFlags { get; set; }
        PKCS11ObjectContainer containerObject { get; set; }
        PKCS11ObjectContainer publicKeyObject { get; set; }
        PKCS11ObjectContainer privateKeyObject { get; set; }
        PKCS11ObjectContainer certificateObject { get; set; }
        PublicKey publicKey { get; set; }
        X509Certificate2 X509Certificate { get; set; }
        void dumpCardContentEntry();
    }
}
