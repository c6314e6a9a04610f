/*
 * Builds certificate requests with PKCS11Utilities.PKCS11CreateCSR from an RSA key pair generated
 * on a SoftHSM token. Each request is checked twice: the .NET CertificateRequest loader verifies
 * the signature and fields, and the openssl command line verifies it on its own. The constructor
 * sets up the token in a fixed order: load the module, C_Initialize, open a read/write session,
 * log in as user, then generate the pair. Dispose undoes those steps in reverse. xUnit builds a
 * new instance for each fact, so every fact gets its own freshly generated key pair.
 * CertificateNameTests needs no token; it checks certificate template fields, public key info
 * buffers and X.500 name encoding.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HSPKCS11Wrapper;
using HSUtils;
using Xunit;

namespace HSPKCS11Utils.Tests
{
    /// <summary>
    /// Issue 4, "Create a CSR on the card": a request signed by a key pair generated on a SoftHSM
    /// token, checked by .NET and by openssl.
    /// </summary>
    public class CsrTests : IDisposable
    {
        /// <summary>
        /// SubjectName.Name gives this comma-and-space form back. openssl with RFC2253 prints it
        /// without the spaces, which is why AssertOpensslVerifies strips them.
        /// </summary>
        private const string Subject = "CN=Test User, O=Example Org, C=GB";

        /// <summary>
        /// Field initializers run before the constructor, so the token already exists when the
        /// constructor opens a session on its slot.
        /// </summary>
        private readonly SoftHsmToken _token = new SoftHsmToken("CSRTEST");
        private readonly PKCS11Wrapper _wrapper = new PKCS11Wrapper();
        private readonly uint _session;
        private readonly uint _hPrivateKey;
        /// <summary>
        /// Raw public key bytes from createRSAKeyPair; AssertRequest requires the request's encoded
        /// key value to equal them exactly.
        /// </summary>
        private readonly byte[] _publicKey;

        public CsrTests()
        {
            uint session = 0, hPublic = 0, hPrivate = 0;
            // Every setup step is asserted, so a failure stops the constructor before a later call
            // can use a library, session or login that does not exist.
            Assert.Equal(PKCS11ReturnCode.OK, _wrapper.initPKCS11Library(SoftHsmToken.Module));
            Assert.Equal(PKCS11ReturnCode.OK, _wrapper.C_Initialize(null));
            Assert.Equal(PKCS11ReturnCode.OK, _wrapper.C_OpenSession(_token.SlotId, CK_FLAGS.CKF_SERIAL_SESSION | CK_FLAGS.CKF_RW_SESSION, IntPtr.Zero, null, ref session));
            Assert.Equal(PKCS11ReturnCode.OK, _wrapper.C_Login(session, CK_USER_TYPE.CKU_USER, SoftHsmToken.UserPin, (uint)SoftHsmToken.UserPin.Length));

            // Only keySize is set; every other key pair argument keeps its default.
            var args = new PKCS11RSAKeyPairArgs { keySize = 2048 };
            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.createRSAKeyPair(_wrapper, session, ref args, ref hPublic, ref hPrivate, out _publicKey));
            _session = session;
            _hPrivateKey = hPrivate;
        }

        public void Dispose()
        {
            // Return codes are not asserted here, so cleanup goes on through every step even when
            // an earlier one reports a failure.
            _wrapper.C_Logout(_session);
            _wrapper.C_CloseSession(_session);
            _wrapper.C_Finalize(IntPtr.Zero);
            _wrapper.uninitPKCS11Library();
        }

        /// <summary>
        /// The mechanism must agree with the signature algorithm OID written into the request, or
        /// the loaders below reject the signature. The oid parameter lets a fact pass an empty
        /// value to reach the argument check.
        /// </summary>
        private static P11CSRDetails Details(P11CSRFormat format = P11CSRFormat.FORMATTED, string oid = "1.2.840.113549.1.1.11")
        {
            var details = new P11CSRDetails { signatureAlgorithmOID = oid, CSRFormat = format };
            details.signingMechanism.mechanism = CK_MECHANISM_TYPE.CKM_SHA256_RSA_PKCS;
            return details;
        }

        /// <summary>.NET checks the signature on load; the subject and key are the ones asked for.</summary>
        private void AssertRequest(CertificateRequest request)
        {
            Assert.Equal(Subject, request.SubjectName.Name);
            Assert.Equal("1.2.840.113549.1.1.1", request.PublicKey.Oid.Value);
            // Both the algorithm OID and the raw key bytes are compared, so a request that carries
            // another key fails here even when its signature verifies.
            Assert.Equal(_publicKey, request.PublicKey.EncodedKeyValue.RawData);
        }

        private static void AssertOpensslVerifies(byte[] csr, string inform)
        {
            // openssl reads the request from a path, so the bytes go to a temporary file. inform
            // tells openssl whether that file is DER or PEM.
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, csr);
            string output = SoftHsmToken.Run("openssl", $"req -inform {inform} -in {file} -verify -noout -subject -nameopt RFC2253");
            // The file is deleted before the asserts, so a failed assert does not leave it behind.
            File.Delete(file);
            Assert.Contains("verify OK", output);
            Assert.Contains("subject=" + Subject.Replace(", ", ","), output);
        }

        [Fact]
        public void CreateCSR_Der_SignedByTokenKey()
        {
            // Details() asks for FORMATTED, yet the byte[] output is loaded as DER. The format is
            // therefore expected to affect only the string overload.
            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.PKCS11CreateCSR(_wrapper, _session, _publicKey, _hPrivateKey, Subject, Details(), out byte[] csr));

            AssertRequest(CertificateRequest.LoadSigningRequest(csr, HashAlgorithmName.SHA256));
            AssertOpensslVerifies(csr, "DER");
        }

        [Fact]
        public void CreateCSR_String_PlainBase64AndPem()
        {
            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.PKCS11CreateCSR(_wrapper, _session, _publicKey, _hPrivateKey, Subject, Details(P11CSRFormat.RAWBASE64), out string base64));
            // RAWBASE64 gives a single line of base64 that decodes straight to the DER request.
            Assert.DoesNotContain("\n", base64);
            AssertRequest(CertificateRequest.LoadSigningRequest(Convert.FromBase64String(base64), HashAlgorithmName.SHA256));

            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.PKCS11CreateCSR(_wrapper, _session, _publicKey, _hPrivateKey, Subject, Details(P11CSRFormat.FORMATTED), out string pem));
            Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----\n", pem);
            Assert.EndsWith("\n-----END CERTIFICATE REQUEST-----\n", pem);
            // TrimEnd removes the final newline so that Split does not add an empty last element.
            // The 35-character header and footer lines also pass the 64-character limit.
            Assert.All(pem.TrimEnd('\n').Split('\n'), line => Assert.True(line.Length <= 64));
            AssertRequest(CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256));
            AssertOpensslVerifies(System.Text.Encoding.ASCII.GetBytes(pem), "PEM");
        }

        [Fact]
        public void CreateCSR_BadArguments_ReturnTheirCodes()
        {
            // An empty subject is refused as ARGUMENTS_BAD, and the byte[] output is left null.
            Assert.Equal(PKCS11ReturnCode.ARGUMENTS_BAD, PKCS11Utilities.PKCS11CreateCSR(_wrapper, _session, _publicKey, _hPrivateKey, "", Details(), out byte[] csr));
            Assert.Null(csr);
            // Handle 0 is refused as KEY_HANDLE_INVALID before any signing.
            Assert.Equal(PKCS11ReturnCode.KEY_HANDLE_INVALID, PKCS11Utilities.PKCS11CreateCSR(_wrapper, _session, _publicKey, 0, Subject, Details(), out csr));
            Assert.Equal(PKCS11ReturnCode.ARGUMENTS_BAD, PKCS11Utilities.PKCS11CreateCSR(_wrapper, _session, _publicKey, _hPrivateKey, Subject, Details(oid: ""), out string text));
            // On failure the string overload gives an empty string, not null, unlike the byte[]
            // overload.
            Assert.Equal(string.Empty, text);
            // A subject holding an attribute name the encoder does not accept is reported as
            // CRYPTOAPI_FAILED rather than ARGUMENTS_BAD.
            Assert.Equal(PKCS11ReturnCode.CRYPTOAPI_FAILED, PKCS11Utilities.PKCS11CreateCSR(_wrapper, _session, _publicKey, _hPrivateKey, "CN=Test User, XX=Unknown", Details(), out csr));
        }
    }

    /// <summary>
    /// Issue 4 without a token: the certificate fields read for an import template, and the RDN
    /// order of an encoded name.
    /// </summary>
    public class CertificateNameTests
    {
        [Fact]
        public void CertificateTemplate_HasIssuerSerialAndSubjectOfTheCertificate()
        {
            using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A short-lived P-256 CA signs a user certificate with a known five-byte serial. The
            // template's issuer, subject, serial and value can then be compared with values the
            // test controls.
            using var ca = new CertificateRequest("CN=Test CA, O=Example Org", caKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            using var userKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            byte[] serial = { 0x01, 0x02, 0x03, 0x04, 0x05 };
            using var cert = new CertificateRequest("CN=Test User, O=Example Org, C=GB", userKey, HashAlgorithmName.SHA256)
                .Create(ca.SubjectName, X509SignatureGenerator.CreateForECDsa(caKey), DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), serial);

            var processor = new P11TokenCSPKeyContainerProcessor();
            // The ID argument is passed but not checked in this fact.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, processor.OnCreatePopulatedX509CertificateTemplate(cert.RawData, new byte[] { 9, 9 }, out CK_ATTRIBUTE?[] template));

            // Single throws if the template has no entry of the type or more than one. The native
            // value is copied out as ulValueLen bytes.
            byte[] Value(CK_ATTRIBUTE_TYPE type)
            {
                CK_ATTRIBUTE a = template.Single(t => t.Value.type == type).Value;
                return ConversionUtilities.IntPtrToByteArray(a.pValue, (int)a.ulValueLen);
            }
            Assert.Equal(ca.SubjectName.RawData, Value(CK_ATTRIBUTE_TYPE.CKA_ISSUER));
            Assert.Equal(cert.SubjectName.RawData, Value(CK_ATTRIBUTE_TYPE.CKA_SUBJECT));
            // Worked case: serial 01 02 03 04 05 is expected in the attribute as 05 04 03 02 01.
            Assert.Equal(serial.Reverse().ToArray(), Value(CK_ATTRIBUTE_TYPE.CKA_SERIAL_NUMBER)); // little-endian, as CryptoAPI keeps it
            Assert.Equal(cert.RawData, Value(CK_ATTRIBUTE_TYPE.CKA_VALUE));
            // The template is passed by ref so destroyAttributes can release its native values
            // once they have been read.
            PKCS11CKAUtils.destroyAttributes(ref template);

            // A five-byte buffer that the processor does not accept as a certificate gives
            // GeneralError and a null template.
            Assert.Equal(PKCS11ReturnCode.GeneralError, processor.OnCreatePopulatedX509CertificateTemplate(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }, new byte[] { 9 }, out template));
            Assert.Null(template);
        }

        [Fact]
        public void PublicKeyInfo_OutOverload_KeepsTheKeyAndParameterBuffers()
        {
            using RSA rsa = RSA.Create(2048);
            // ExportRSAPublicKey gives the bare RSA public key, not a SubjectPublicKeyInfo. The
            // out overload is expected to place exactly these bytes in PublicKey.
            byte[] key = rsa.ExportRSAPublicKey();

            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.ASN1PublicKeyToCertPublicKeyInfo(key, out HSCryptoAPI.CERT_PUBLIC_KEY_INFO? info));
            HSCryptoAPI.CERT_PUBLIC_KEY_INFO pkInfo = info.Value;
            Assert.Equal(key, ConversionUtilities.IntPtrToByteArray(pkInfo.PublicKey.pbData, (int)pkInfo.PublicKey.cbData));
            // Only the first two bytes of the parameter buffer are read and compared with fixed
            // encoded parameters.
            Assert.Equal(new byte[] { 0x05, 0x00 }, ConversionUtilities.IntPtrToByteArray(pkInfo.Algorithm.Parameters.pbData, 2));
            // The struct goes back by ref once its key and parameter bytes have been read.
            PKCS11Utilities.freePublicKeyInfo(ref pkInfo);
        }

        [Fact]
        public void EncodedName_ReversesTheRdnOrder()
        {
            // The quotes keep "Example, Org" as one value; without them the comma would split it
            // into another RDN.
            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.X500CertStringToEncodedCertificateName("CN=Test User, O=\"Example, Org\", C=GB", out byte[] encoded));

            // reversed: false walks the RDNs in encoded order. That order is C, O, CN, the reverse
            // of the string, so the encoder writes the string's last RDN first.
            var rdns = new X500DistinguishedName(encoded).EnumerateRelativeDistinguishedNames(reversed: false).ToList();
            Assert.Equal(new[] { "2.5.4.6", "2.5.4.10", "2.5.4.3" }, rdns.Select(r => r.GetSingleElementType().Value));
            Assert.Equal(new[] { "GB", "Example, Org", "Test User" }, rdns.Select(r => r.GetSingleElementValue()));

            // A name made only of whitespace is refused as ARGUMENTS_BAD, and encoded is left
            // null.
            Assert.Equal(PKCS11ReturnCode.ARGUMENTS_BAD, PKCS11Utilities.X500CertStringToEncodedCertificateName(" ", out encoded));
            Assert.Null(encoded);
        }
    }
}
