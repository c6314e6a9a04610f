// Stand-in for the Windows CryptoAPI (crypt32.dll, wincrypt.h) declarations the library uses: the
// encoding-type, structure-type and name-string constants, and the CERT_* / CRYPT_* structures in
// their native (sequential) layout so the code can marshal them into unmanaged memory as it would
// for crypt32. Windows' crypt32 does not exist on Linux; CryptoAPI.cs holds the managed functions.
using System;
using System.Runtime.InteropServices;

namespace HSCryptoAPI
{
    /// <summary>
    /// Certificate encoding types (dwCertEncodingType / dwMsgAndCertEncodingType).
    /// </summary>
    public static class CryptoAPIDefine
    {
        public const uint X509_ASN_ENCODING = 0x00000001;

        public const uint PKCS_7_ASN_ENCODING = 0x00010000;
    }

    /// <summary>
    /// The same encoding types as CryptoAPIDefine, as an enumeration.
    /// </summary>
    public enum EncodingTypes : uint
    {
        X509_ASN_ENCODING = CryptoAPIDefine.X509_ASN_ENCODING,

        PKCS_7_ASN_ENCODING = CryptoAPIDefine.PKCS_7_ASN_ENCODING
    }

    /// <summary>
    /// Predefined lpszStructType values of CryptEncodeObject(Ex).
    /// </summary>
    public enum LPSTR
    {
        /// <summary>CERT_SIGNED_CONTENT_INFO (signed certificate, CRL or request).</summary>
        X509_CERT = 1,

        /// <summary>CERT_REQUEST_INFO (wincrypt X509_CERT_REQUEST_TO_BE_SIGNED).</summary>
        X509_CERT_REQUEST = 4,

        /// <summary>CERT_PUBLIC_KEY_INFO (SubjectPublicKeyInfo).</summary>
        X509_PUBLIC_KEY_INFO = 8
    }

    /// <summary>
    /// dwFlags of CryptEncodeObjectEx.
    /// </summary>
    public enum EncodeObjectFlags : uint
    {
        NONE = 0
    }

    /// <summary>
    /// dwStrType of CertStrToName.
    /// </summary>
    public enum CertStrType : uint
    {
        CERT_OID_NAME_STR = 2,

        /// <summary>The RDNs are encoded in the reverse of the order they are written.</summary>
        CERT_NAME_STR_REVERSE_FLAG = 0x02000000
    }

    /// <summary>
    /// CRYPTOAPI_BLOB (CRYPT_INTEGER_BLOB, CERT_NAME_BLOB, CRYPT_OBJID_BLOB, CRYPT_DER_BLOB ...).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPTOAPI_BLOB
    {
        public uint cbData;

        public IntPtr pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_BIT_BLOB
    {
        public uint cbData;

        public IntPtr pbData;

        public uint cUnusedBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_ALGORITHM_IDENTIFIER
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszObjId;

        public CRYPTOAPI_BLOB Parameters;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_PUBLIC_KEY_INFO
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;

        public CRYPT_BIT_BLOB PublicKey;
    }

    /// <summary>
    /// One attribute of a request: an OID and cValue encoded values (rgValue points to cValue
    /// CRYPTOAPI_BLOBs).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CRYPT_ATTRIBUTE
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string pszObjId;

        public uint cValue;

        public IntPtr rgValue;
    }

    /// <summary>
    /// wincrypt's PCRYPT_ATTRIBUTE: a pointer to the first CRYPT_ATTRIBUTE. A class holding just
    /// the pointer, so a structure field of this type can be set to null (no attributes); it
    /// marshals as one pointer-sized field, and null as a NULL pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class PCRYPT_ATTRIBUTE
    {
        public IntPtr pAttribute;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_REQUEST_INFO
    {
        public uint dwVersion;

        public CRYPTOAPI_BLOB Subject;

        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;

        public uint cAttribute;

        public PCRYPT_ATTRIBUTE rgAttribute;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_SIGNED_CONTENT_INFO
    {
        public CRYPTOAPI_BLOB ToBeSigned;

        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;

        /// <summary>Little-endian, as CryptoAPI keeps signatures; the encoder reverses it.</summary>
        public CRYPT_BIT_BLOB Signature;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        public uint dwLowDateTime;

        public uint dwHighDateTime;
    }

    /// <summary>
    /// The decoded to-be-signed part of a certificate. SerialNumber is little-endian; Issuer and
    /// Subject are the DER-encoded names. Extensions are not decoded here (cExtension is 0).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_INFO
    {
        public uint dwVersion;

        public CRYPTOAPI_BLOB SerialNumber;

        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;

        public CRYPTOAPI_BLOB Issuer;

        public FILETIME NotBefore;

        public FILETIME NotAfter;

        public CRYPTOAPI_BLOB Subject;

        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;

        public CRYPT_BIT_BLOB IssuerUniqueId;

        public CRYPT_BIT_BLOB SubjectUniqueId;

        public uint cExtension;

        public IntPtr rgExtension;
    }

    /// <summary>
    /// Native CERT_CONTEXT layout, as returned by CertCreateCertificateContext.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_CONTEXT
    {
        public uint dwCertEncodingType;

        public IntPtr pbCertEncoded;

        public uint cbCertEncoded;

        public IntPtr pCertInfo;

        public IntPtr hCertStore;
    }

    /// <summary>
    /// Managed copy of a CERT_CONTEXT with its CERT_INFO read in. The blob pointers still point
    /// into the context, so they are valid only until CertFreeCertificateContext.
    /// </summary>
    public struct CSCERT_CONTEXT
    {
        public uint dwCertEncodingType;

        public IntPtr pbCertEncoded;

        public uint cbCertEncoded;

        public CERT_INFO pCertInfo;

        public IntPtr hCertStore;
    }
}
