// Stand-in for the Windows CryptoAPI functions of crypt32.dll that the library calls
// (CryptEncodeObject, CryptEncodeObjectEx, CertStrToName, CertCreateCertificateContext,
// CertFreeCertificateContext), which do not exist on Linux. It reads the structures the caller
// marshalled into unmanaged memory and DER-encodes them with System.Formats.Asn1, keeping
// CryptoAPI's conventions: the two-call size pattern (null buffer: length only), byte-reversed
// (little-endian) signatures in X509_CERT, reversed RDN order with CERT_NAME_STR_REVERSE_FLAG and a
// little-endian certificate serial number. Failures return false / IntPtr.Zero and set the
// thread's last error (HSUtils.Utilities.GetLastError).
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Text;
using HSUtils;

namespace HSCryptoAPI
{
    public static class CryptoAPI
    {
        private const int ERROR_MORE_DATA = 0x000000EA;
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int CRYPT_E_BAD_ENCODE = unchecked((int)0x80092002);
        private const int CRYPT_E_INVALID_X500_STRING = unchecked((int)0x80092023);
        private const int CRYPT_E_ASN1_BADTAG = unchecked((int)0x8009310B);

        private const string szOID_RSA_emailAddr = "1.2.840.113549.1.9.1";
        private const string szOID_DOMAIN_COMPONENT = "0.9.2342.19200300.100.1.25";
        private const string szOID_COUNTRY_NAME = "2.5.4.6";

        /// <summary>
        /// X.500 keys CertStrToName accepts, with their attribute OIDs.
        /// </summary>
        private static readonly Dictionary<string, string> _x500Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "CN", "2.5.4.3" },
            { "SN", "2.5.4.4" },
            { "SERIALNUMBER", "2.5.4.5" },
            { "C", szOID_COUNTRY_NAME },
            { "L", "2.5.4.7" },
            { "S", "2.5.4.8" },
            { "ST", "2.5.4.8" },
            { "STREET", "2.5.4.9" },
            { "O", "2.5.4.10" },
            { "OU", "2.5.4.11" },
            { "T", "2.5.4.12" },
            { "Title", "2.5.4.12" },
            { "Description", "2.5.4.13" },
            { "PostalCode", "2.5.4.17" },
            { "G", "2.5.4.42" },
            { "GivenName", "2.5.4.42" },
            { "I", "2.5.4.43" },
            { "Initials", "2.5.4.43" },
            { "E", szOID_RSA_emailAddr },
            { "Email", szOID_RSA_emailAddr },
            { "DC", szOID_DOMAIN_COMPONENT },
        };

        // ------------------------------------------------------------------ encoding

        /// <summary>
        /// Encodes the structure at pvStructInfo (see LPSTR). pbEncoded null: only cbEncoded is set.
        /// </summary>
        public static bool CryptEncodeObject(int dwCertEncodingType, int lpszStructType, IntPtr pvStructInfo, byte[] pbEncoded, ref int cbEncoded)
        {
            uint len = (uint)Math.Max(cbEncoded, 0);

            bool result = CryptEncodeObjectEx((uint)dwCertEncodingType, (uint)lpszStructType, pvStructInfo, (uint)EncodeObjectFlags.NONE, IntPtr.Zero, pbEncoded, ref len);

            cbEncoded = (int)len;
            return (result);
        }

        /// <summary>
        /// Encodes the structure at pvStructInfo (see LPSTR) into pvEncoded. pvEncoded null: only
        /// pcbEncoded is set. A buffer shorter than the encoding fails with ERROR_MORE_DATA and the
        /// needed length in pcbEncoded.
        /// </summary>
        public static bool CryptEncodeObjectEx(uint dwCertEncodingType, uint lpszStructType, IntPtr pvStructInfo, uint dwFlags, IntPtr pEncodePara, byte[] pvEncoded, ref uint pcbEncoded)
        {
            byte[] encoded;

            if ((dwCertEncodingType & CryptoAPIDefine.X509_ASN_ENCODING) == 0 || pvStructInfo == IntPtr.Zero)
                return (Fail(E_INVALIDARG));

            try
            {
                // The dwFlags and pEncodePara arguments are never read in this stub. In CryptoAPI,
                // CRYPT_ENCODE_ALLOC_FLAG makes the function allocate the output buffer and hand
                // back a pointer to it. Here, a caller passing that flag still gets only the
                // length-query or copy-into-buffer behaviour.
                AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);

                // This stub encodes only three structure types: X509_PUBLIC_KEY_INFO,
                // X509_CERT_REQUEST and X509_CERT. Every other lpszStructType fails with
                // E_INVALIDARG. CryptoAPI accepts many more predefined types and OID strings.
                switch ((LPSTR)lpszStructType)
                {
                    case LPSTR.X509_PUBLIC_KEY_INFO:
                        WritePublicKeyInfo(writer, Marshal.PtrToStructure<CERT_PUBLIC_KEY_INFO>(pvStructInfo));
                        break;

                    case LPSTR.X509_CERT_REQUEST:
                        WriteCertRequestInfo(writer, Marshal.PtrToStructure<CERT_REQUEST_INFO>(pvStructInfo));
                        break;

                    case LPSTR.X509_CERT:
                        WriteSignedContent(writer, Marshal.PtrToStructure<CERT_SIGNED_CONTENT_INFO>(pvStructInfo));
                        break;

                    default:
                        return (Fail(E_INVALIDARG));
                }

                encoded = writer.Encode();
            }
            catch (Exception)
            {
                return (Fail(CRYPT_E_BAD_ENCODE));
            }

            return (ReturnEncoded(encoded, pvEncoded, ref pcbEncoded));
        }

        /// <summary>
        /// Encodes an X.500 string such as "CN=Test User, O=Example Org, C=GB" as a DER Name. RDNs
        /// are separated by ',' or ';', several attributes of one RDN by '+'; a value may be quoted
        /// ("" inside quotes is one quote). Keys are the usual names (CN, O, OU, C, L, S/ST, E/Email,
        /// DC, SERIALNUMBER ...) or OIDs ("OID.2.5.4.3=" or "2.5.4.3="). C is a PrintableString, E
        /// and DC IA5Strings, other values PrintableString when they fit it, else UTF8String.
        /// CERT_NAME_STR_REVERSE_FLAG writes the RDNs in reverse order. pbEncoded null: only
        /// pcbEncoded is set. On a parse error, a non-null ppszError receives the rest of the string
        /// from the failing attribute on.
        /// </summary>
        public static bool CertStrToName(uint dwCertEncodingType, string pszX500, uint dwStrType, IntPtr pvReserved, byte[] pbEncoded, ref uint pcbEncoded, StringBuilder ppszError)
        {
            List<List<KeyValuePair<string, string>>> rdns = new List<List<KeyValuePair<string, string>>>();
            List<KeyValuePair<string, string>> rdn = new List<KeyValuePair<string, string>>();
            byte[] encoded;
            int pos = 0;
            int attribStart = 0;

            if ((dwCertEncodingType & CryptoAPIDefine.X509_ASN_ENCODING) == 0 || pszX500 == null)
                return (Fail(E_INVALIDARG));

            try
            {
                while (true)
                {
                    while (pos < pszX500.Length && char.IsWhiteSpace(pszX500[pos]))
                        pos++;

                    attribStart = pos;

                    if (pos == pszX500.Length)
                    {
                        // "A=x," leaves nothing after the separator: an error, except for an empty string.
                        if (rdn.Count > 0 || rdns.Count > 0)
                            throw new FormatException();
                        break;
                    }

                    int eq = pszX500.IndexOf('=', pos);
                    if (eq < 0)
                        throw new FormatException();

                    string key = pszX500.Substring(pos, eq - pos).Trim();
                    string oid = X500KeyToOid(key);
                    pos = eq + 1;

                    while (pos < pszX500.Length && char.IsWhiteSpace(pszX500[pos]))
                        pos++;

                    StringBuilder value = new StringBuilder();

                    if (pos < pszX500.Length && pszX500[pos] == '"')
                    {
                        pos++;
                        while (true)
                        {
                            if (pos >= pszX500.Length)
                                throw new FormatException();

                            if (pszX500[pos] == '"')
                            {
                                if (pos + 1 < pszX500.Length && pszX500[pos + 1] == '"')
                                {
                                    value.Append('"');
                                    pos += 2;
                                    continue;
                                }
                                pos++;
                                break;
                            }

                            value.Append(pszX500[pos++]);
                        }

                        while (pos < pszX500.Length && char.IsWhiteSpace(pszX500[pos]))
                            pos++;

                        if (pos < pszX500.Length && ",;+".IndexOf(pszX500[pos]) < 0)
                            throw new FormatException();
                    }
                    else
                    {
                        while (pos < pszX500.Length && ",;+".IndexOf(pszX500[pos]) < 0)
                            value.Append(pszX500[pos++]);

                        value = new StringBuilder(value.ToString().TrimEnd());
                    }

                    rdn.Add(new KeyValuePair<string, string>(oid, value.ToString()));

                    if (pos == pszX500.Length)
                    {
                        rdns.Add(rdn);
                        break;
                    }

                    if (pszX500[pos] != '+')
                    {
                        rdns.Add(rdn);
                        rdn = new List<KeyValuePair<string, string>>();
                    }

                    pos++;
                }

                // Of dwStrType, this stub reads only CERT_NAME_STR_REVERSE_FLAG. Comma, semicolon
                // and '+' are always separators, and quoting always works. In CryptoAPI,
                // CERT_NAME_STR_COMMA_FLAG or CERT_NAME_STR_SEMICOLON_FLAG limits which separator
                // is accepted, and CERT_NAME_STR_NO_PLUS_FLAG and CERT_NAME_STR_NO_QUOTING_FLAG
                // turn those features off. Those flags have no effect here.
                if ((dwStrType & (uint)CertStrType.CERT_NAME_STR_REVERSE_FLAG) != 0)
                    rdns.Reverse();

                AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);

                writer.PushSequence();
                foreach (List<KeyValuePair<string, string>> entry in rdns)
                {
                    writer.PushSetOf();
                    foreach (KeyValuePair<string, string> attrib in entry)
                    {
                        writer.PushSequence();
                        writer.WriteObjectIdentifier(attrib.Key);
                        writer.WriteCharacterString(X500ValueType(attrib.Key, attrib.Value), attrib.Value);
                        writer.PopSequence();
                    }
                    writer.PopSetOf();
                }
                writer.PopSequence();

                encoded = writer.Encode();
            }
            catch (Exception)
            {
                if (ppszError != null)
                    ppszError.Clear().Append(pszX500.Substring(Math.Min(attribStart, pszX500.Length)));

                return (Fail(CRYPT_E_INVALID_X500_STRING));
            }

            return (ReturnEncoded(encoded, pbEncoded, ref pcbEncoded));
        }

        private static string X500KeyToOid(string key)
        {
            string oid;

            if (_x500Keys.TryGetValue(key, out oid))
                return (oid);

            if (key.StartsWith("OID.", StringComparison.OrdinalIgnoreCase))
                key = key.Substring(4);

            if (key.Length > 0 && char.IsDigit(key[0]))
                return (key);   // validated when written

            throw new FormatException();
        }

        private static UniversalTagNumber X500ValueType(string oid, string value)
        {
            if (oid == szOID_COUNTRY_NAME)
                return (UniversalTagNumber.PrintableString);

            if (oid == szOID_RSA_emailAddr || oid == szOID_DOMAIN_COMPONENT)
                return (UniversalTagNumber.IA5String);

            foreach (char c in value)
            {
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || " '()+,-./:=?".IndexOf(c) >= 0))
                    return (UniversalTagNumber.UTF8String);
            }

            return (UniversalTagNumber.PrintableString);
        }

        private static void WriteAlgorithmIdentifier(AsnWriter writer, CRYPT_ALGORITHM_IDENTIFIER alg, bool nullWhenNoParameters)
        {
            writer.PushSequence();
            writer.WriteObjectIdentifier(alg.pszObjId);

            if (alg.Parameters.cbData > 0)
                writer.WriteEncodedValue(ReadBlob(alg.Parameters.pbData, alg.Parameters.cbData));
            else if (nullWhenNoParameters)
                writer.WriteNull();

            writer.PopSequence();
        }

        /// <summary>
        /// SubjectPublicKeyInfo ::= SEQUENCE { AlgorithmIdentifier, BIT STRING }
        /// </summary>
        private static void WritePublicKeyInfo(AsnWriter writer, CERT_PUBLIC_KEY_INFO info)
        {
            writer.PushSequence();
            WriteAlgorithmIdentifier(writer, info.Algorithm, false);
            writer.WriteBitString(ReadBlob(info.PublicKey.pbData, info.PublicKey.cbData), (int)info.PublicKey.cUnusedBits);
            writer.PopSequence();
        }

        /// <summary>
        /// CertificationRequestInfo ::= SEQUENCE { version INTEGER, subject Name,
        /// subjectPKInfo SubjectPublicKeyInfo, attributes [0] IMPLICIT SET OF Attribute }
        /// </summary>
        private static void WriteCertRequestInfo(AsnWriter writer, CERT_REQUEST_INFO info)
        {
            writer.PushSequence();
            writer.WriteInteger(info.dwVersion);
            writer.WriteEncodedValue(ReadBlob(info.Subject.pbData, info.Subject.cbData));
            WritePublicKeyInfo(writer, info.SubjectPublicKeyInfo);

            Asn1Tag attributesTag = new Asn1Tag(TagClass.ContextSpecific, 0, true);
            IntPtr pAttribute = (info.rgAttribute != null) ? info.rgAttribute.pAttribute : IntPtr.Zero;

            writer.PushSetOf(attributesTag);
            for (int i = 0; i < info.cAttribute; i++)
            {
                CRYPT_ATTRIBUTE attrib = Marshal.PtrToStructure<CRYPT_ATTRIBUTE>(pAttribute + i * Marshal.SizeOf<CRYPT_ATTRIBUTE>());

                writer.PushSequence();
                writer.WriteObjectIdentifier(attrib.pszObjId);
                writer.PushSetOf();
                for (int j = 0; j < attrib.cValue; j++)
                {
                    CRYPTOAPI_BLOB value = Marshal.PtrToStructure<CRYPTOAPI_BLOB>(attrib.rgValue + j * Marshal.SizeOf<CRYPTOAPI_BLOB>());
                    writer.WriteEncodedValue(ReadBlob(value.pbData, value.cbData));
                }
                writer.PopSetOf();
                writer.PopSequence();
            }
            writer.PopSetOf(attributesTag);

            writer.PopSequence();
        }

        /// <summary>
        /// SEQUENCE { toBeSigned, AlgorithmIdentifier, BIT STRING signature }. The signature blob is
        /// little-endian (CryptoAPI order) and is written byte-reversed.
        /// </summary>
        private static void WriteSignedContent(AsnWriter writer, CERT_SIGNED_CONTENT_INFO info)
        {
            byte[] signature = ReadBlob(info.Signature.pbData, info.Signature.cbData);
            Array.Reverse(signature);

            writer.PushSequence();
            writer.WriteEncodedValue(ReadBlob(info.ToBeSigned.pbData, info.ToBeSigned.cbData));
            WriteAlgorithmIdentifier(writer, info.SignatureAlgorithm, true);
            writer.WriteBitString(signature, (int)info.Signature.cUnusedBits);
            writer.PopSequence();
        }

        private static byte[] ReadBlob(IntPtr pbData, uint cbData)
        {
            return (ConversionUtilities.IntPtrToByteArray(pbData, (int)cbData));
        }

        private static bool ReturnEncoded(byte[] encoded, byte[] output, ref uint length)
        {
            if (output == null)
            {
                length = (uint)encoded.Length;
                return (true);
            }

            if (length < encoded.Length || output.Length < encoded.Length)
            {
                length = (uint)encoded.Length;
                return (Fail(ERROR_MORE_DATA));
            }

            Buffer.BlockCopy(encoded, 0, output, 0, encoded.Length);
            length = (uint)encoded.Length;
            return (true);
        }

        private static bool Fail(int error)
        {
            Marshal.SetLastPInvokeError(error);
            return (false);
        }

        // ------------------------------------------------------------------ certificate context

        /// <summary>
        /// Decodes a DER certificate into a new CERT_CONTEXT (with its CERT_INFO) in unmanaged
        /// memory. IntPtr.Zero on failure (see GetLastError). Free it with
        /// CertFreeCertificateContext.
        /// </summary>
        public static IntPtr CertCreateCertificateContext(uint dwCertEncodingType, byte[] pbCertEncoded, uint cbCertEncoded)
        {
            CERT_INFO info = new CERT_INFO();
            CERT_CONTEXT context = new CERT_CONTEXT();
            IntPtr pInfo = IntPtr.Zero;
            IntPtr pContext = IntPtr.Zero;

            if ((dwCertEncodingType & CryptoAPIDefine.X509_ASN_ENCODING) == 0 || pbCertEncoded == null || cbCertEncoded > pbCertEncoded.Length)
            {
                Fail(E_INVALIDARG);
                return (IntPtr.Zero);
            }

            try
            {
                ReadOnlyMemory<byte> der = new ReadOnlyMemory<byte>(pbCertEncoded, 0, (int)cbCertEncoded);
                AsnReader certReader = new AsnReader(der, AsnEncodingRules.BER);
                AsnReader cert = certReader.ReadSequence();
                certReader.ThrowIfNotEmpty();

                AsnReader tbs = cert.ReadSequence();

                Asn1Tag versionTag = new Asn1Tag(TagClass.ContextSpecific, 0, true);
                if (tbs.PeekTag().HasSameClassAndValue(versionTag))
                {
                    AsnReader version = tbs.ReadSequence(versionTag);
                    version.TryReadUInt32(out info.dwVersion);
                }

                byte[] serial = tbs.ReadIntegerBytes().ToArray();
                Array.Reverse(serial);
                info.SerialNumber = CopyToBlob(serial);

                info.SignatureAlgorithm = ReadAlgorithmIdentifier(tbs);
                info.Issuer = CopyToBlob(tbs.ReadEncodedValue().ToArray());

                AsnReader validity = tbs.ReadSequence();
                info.NotBefore = ReadTime(validity);
                info.NotAfter = ReadTime(validity);

                info.Subject = CopyToBlob(tbs.ReadEncodedValue().ToArray());

                AsnReader spki = tbs.ReadSequence();
                info.SubjectPublicKeyInfo.Algorithm = ReadAlgorithmIdentifier(spki);
                info.SubjectPublicKeyInfo.PublicKey = ReadBitBlob(spki, Asn1Tag.PrimitiveBitString);

                // Parsing stops after the optional issuer and subject unique ids, so a v3
                // certificate's [3] extensions never reach the CERT_INFO. CryptoAPI decodes them
                // into the CERT_INFO extension array. Code reading extensions from a context made
                // by this stub finds none.
                Asn1Tag issuerUIDTag = new Asn1Tag(TagClass.ContextSpecific, 1);
                if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(issuerUIDTag))
                    info.IssuerUniqueId = ReadBitBlob(tbs, issuerUIDTag);

                Asn1Tag subjectUIDTag = new Asn1Tag(TagClass.ContextSpecific, 2);
                if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(subjectUIDTag))
                    info.SubjectUniqueId = ReadBitBlob(tbs, subjectUIDTag);

                pInfo = UnmanagedMemoryUtils.AllocateMemory(Marshal.SizeOf<CERT_INFO>());
                Marshal.StructureToPtr(info, pInfo, false);

                context.dwCertEncodingType = dwCertEncodingType;
                context.cbCertEncoded = cbCertEncoded;
                context.pbCertEncoded = CopyToBlob(der.ToArray()).pbData;
                context.pCertInfo = pInfo;

                pContext = UnmanagedMemoryUtils.AllocateMemory(Marshal.SizeOf<CERT_CONTEXT>());
                Marshal.StructureToPtr(context, pContext, false);
            }
            catch (Exception e)
            {
                // The structure was written last, so on failure only the blobs (and the
                // encoded copy) have to be released.
                FreeCertInfoBlobs(info);
                UnmanagedMemoryUtils.FreeMemory(ref context.pbCertEncoded);
                if (pInfo != IntPtr.Zero)
                    Marshal.DestroyStructure<CERT_INFO>(pInfo);
                UnmanagedMemoryUtils.FreeMemory(ref pInfo);

                Fail((e is AsnContentException) ? CRYPT_E_ASN1_BADTAG : CRYPT_E_BAD_ENCODE);
                return (IntPtr.Zero);
            }

            return (pContext);
        }

        /// <summary>
        /// Reads a CERT_CONTEXT from CertCreateCertificateContext, with its CERT_INFO, into a
        /// managed CSCERT_CONTEXT.
        /// </summary>
        public static CommonReturnCode CERT_CONTEXTPTRtoCSCERT_CONTEXT(IntPtr pCertContext, out CSCERT_CONTEXT? csCertContext)
        {
            csCertContext = null;

            try
            {
                if (pCertContext == IntPtr.Zero)
                    return (CommonReturnCode.ARGUMENTS_BAD);

                CERT_CONTEXT context = Marshal.PtrToStructure<CERT_CONTEXT>(pCertContext);
                if (context.pCertInfo == IntPtr.Zero)
                    return (CommonReturnCode.ARGUMENTS_BAD);

                CSCERT_CONTEXT managed = new CSCERT_CONTEXT();
                managed.dwCertEncodingType = context.dwCertEncodingType;
                managed.pbCertEncoded = context.pbCertEncoded;
                managed.cbCertEncoded = context.cbCertEncoded;
                managed.pCertInfo = Marshal.PtrToStructure<CERT_INFO>(context.pCertInfo);
                managed.hCertStore = context.hCertStore;

                csCertContext = managed;
            }
            catch (Exception)
            {
                return (CommonReturnCode.EXCEPTION_OCCURRED);
            }

            return (CommonReturnCode.OK);
        }

        /// <summary>
        /// Frees a context from CertCreateCertificateContext and everything it points to.
        /// </summary>
        public static bool CertFreeCertificateContext(IntPtr pCertContext)
        {
            if (pCertContext == IntPtr.Zero)
                return (true);

            // There is no reference count in this stub: the context and everything it points to
            // are freed at once. In CryptoAPI, contexts are reference-counted through
            // CertDuplicateCertificateContext, and this call only decrements the count, releasing
            // the memory when it reaches zero. Here, a pointer kept from an earlier copy of the
            // same context becomes invalid after one free.
            CERT_CONTEXT context = Marshal.PtrToStructure<CERT_CONTEXT>(pCertContext);

            if (context.pCertInfo != IntPtr.Zero)
            {
                FreeCertInfoBlobs(Marshal.PtrToStructure<CERT_INFO>(context.pCertInfo));
                Marshal.DestroyStructure<CERT_INFO>(context.pCertInfo);
                UnmanagedMemoryUtils.FreeMemory(ref context.pCertInfo);
            }

            UnmanagedMemoryUtils.FreeMemory(ref context.pbCertEncoded);
            UnmanagedMemoryUtils.FreeMemory(ref pCertContext);

            return (true);
        }

        private static void FreeCertInfoBlobs(CERT_INFO info)
        {
            UnmanagedMemoryUtils.FreeMemory(ref info.SerialNumber.pbData);
            UnmanagedMemoryUtils.FreeMemory(ref info.SignatureAlgorithm.Parameters.pbData);
            UnmanagedMemoryUtils.FreeMemory(ref info.Issuer.pbData);
            UnmanagedMemoryUtils.FreeMemory(ref info.Subject.pbData);
            UnmanagedMemoryUtils.FreeMemory(ref info.SubjectPublicKeyInfo.Algorithm.Parameters.pbData);
            UnmanagedMemoryUtils.FreeMemory(ref info.SubjectPublicKeyInfo.PublicKey.pbData);
            UnmanagedMemoryUtils.FreeMemory(ref info.IssuerUniqueId.pbData);
            UnmanagedMemoryUtils.FreeMemory(ref info.SubjectUniqueId.pbData);
        }

        private static CRYPTOAPI_BLOB CopyToBlob(byte[] data)
        {
            CRYPTOAPI_BLOB blob = new CRYPTOAPI_BLOB();

            if (data.Length > 0)
            {
                blob.pbData = UnmanagedMemoryUtils.AllocateMemory(data.Length);
                Marshal.Copy(data, 0, blob.pbData, data.Length);
                blob.cbData = (uint)data.Length;
            }

            return (blob);
        }

        private static CRYPT_ALGORITHM_IDENTIFIER ReadAlgorithmIdentifier(AsnReader reader)
        {
            CRYPT_ALGORITHM_IDENTIFIER alg = new CRYPT_ALGORITHM_IDENTIFIER();
            AsnReader seq = reader.ReadSequence();

            alg.pszObjId = seq.ReadObjectIdentifier();
            if (seq.HasData)
                alg.Parameters = CopyToBlob(seq.ReadEncodedValue().ToArray());

            seq.ThrowIfNotEmpty();
            return (alg);
        }

        private static CRYPT_BIT_BLOB ReadBitBlob(AsnReader reader, Asn1Tag tag)
        {
            int unusedBits;
            CRYPTOAPI_BLOB blob = CopyToBlob(reader.ReadBitString(out unusedBits, tag));

            return (new CRYPT_BIT_BLOB { cbData = blob.cbData, pbData = blob.pbData, cUnusedBits = (uint)unusedBits });
        }

        private static FILETIME ReadTime(AsnReader reader)
        {
            DateTimeOffset time = reader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime) ? reader.ReadUtcTime() : reader.ReadGeneralizedTime();
            long fileTime = time.ToFileTime();

            return (new FILETIME { dwLowDateTime = (uint)fileTime, dwHighDateTime = (uint)(fileTime >> 32) });
        }
    }
}
