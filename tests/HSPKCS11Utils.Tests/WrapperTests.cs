/*
 * Runs PKCS11Utilities against the real SoftHSM2 module, with a new token for each test. Request
 * loads a new wrapper for the token's slot. Open passes that request to ExecuteP11Action with an
 * action that does nothing, so only the setup flags take effect and a logged-in session is left in
 * o.session. Populate then adds a key pair, a certificate and a data object, which the tests
 * enumerate, read, sign with or delete. Each test ends by calling Close in a finally block, which
 * logs out, destroys the session and unloads the module, so no test leaves the module initialized
 * for the next one.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HSPKCS11Wrapper;
using RC = HSPKCS11Wrapper.PKCS11ReturnCode;

namespace HSPKCS11Utils.Tests
{
    /// <summary>
    /// Issue 3: the PKCS#11 wrapper over the real SoftHSM2 module, each job driven through
    /// PKCS11Utilities' public calls on a fresh token.
    /// </summary>
    public class WrapperTests
    {
        /// <summary>
        /// Setup steps for ExecuteP11Action; after a successful call, flagsProcessed equals this
        /// whole set.
        /// </summary>
        private const P11ActionFlags OpenFlags = P11ActionFlags.INITIALIZE | P11ActionFlags.CREATE_SESSION | P11ActionFlags.LOG_IN;
        /// <summary>
        /// Teardown steps for FinalizeP11ActionRequestResponse. With INITIALIZE included, the
        /// wrapper is no longer initialized afterwards, as the session test checks.
        /// </summary>
        private const P11ActionFlags CloseFlags = P11ActionFlags.LOG_OUT | P11ActionFlags.DESTROY_SESSION | P11ActionFlags.INITIALIZE;

        /// <summary>
        /// Returns OK without touching the session, so ExecuteP11Action leaves the setup in place.
        /// </summary>
        private static RC NoAction(P11ActionRequestResponse o, P11SupportedCard c, ref uint s, object a) => RC.OK;

        /// <summary>Request for the token's slot with a freshly loaded wrapper.</summary>
        private static P11ActionRequestResponse Request(SoftHsmToken token, string pin = SoftHsmToken.UserPin)
        {
            // Each request gets its own wrapper, so closing one test's wrapper cannot affect
            // another test.
            var wrapper = new PKCS11Wrapper();
            Assert.Equal(RC.OK, wrapper.initPKCS11Library(SoftHsmToken.Module));
            // Only the slot ID is given here; ExecuteP11Action fills tokenDetails, including the
            // PIN it used.
            var card = new P11SupportedCard { wrapper = wrapper, slotDetails = new P11SlotDetails { slotID = token.SlotId } };
            return new P11ActionRequestResponse { supportedCard = card, flags = OpenFlags, pin = pin, pinType = CK_USER_TYPE.CKU_USER };
        }

        /// <summary>Fresh token with a logged-in R/W session.</summary>
        private static P11ActionRequestResponse Open(out SoftHsmToken token)
        {
            // The token is created before Request, because its constructor points SOFTHSM2_CONF at
            // the new folder before the module is loaded.
            token = new SoftHsmToken();
            P11ActionRequestResponse o = Request(token);
            // With NoAction, success leaves the session open and logged in for the caller.
            Assert.Equal(RC.OK, PKCS11Utilities.ExecuteP11Action(o, null, NoAction));
            return o;
        }

        private static void Close(P11ActionRequestResponse o)
        {
            // Close expects the open session in o.session, then unloads the library that Request
            // loaded.
            PKCS11Utilities.FinalizeP11ActionRequestResponse(o, CloseFlags);
            o.supportedCard.wrapper.uninitPKCS11Library();
        }

        private static string CaptureConsole(Action a)
        {
            // The current writer is kept so it can be put back even if the action throws.
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            // Without the finally, an exception would leave Console.Out redirected for the tests
            // that run after this one.
            try { a(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }

        private static byte[] Value(PKCS11ObjectContainer c, CK_ATTRIBUTE_TYPE type)
        {
            // The attribute must be present; its native buffer of ulValueLen bytes is copied into
            // a managed array.
            Assert.Equal(RC.OK, c.findAttribute(type, out CK_ATTRIBUTE? a));
            return HSUtils.ConversionUtilities.IntPtrToByteArray(a.Value.pValue, (int)a.Value.ulValueLen);
        }

        private sealed class Content
        {
            /// <summary>
            /// Object handles returned by the token, filled in by Populate.
            /// </summary>
            public uint hPub, hPriv, hCert, hData;
            /// <summary>
            /// dataValue is fixed so that tests can compare it byte for byte and find its hex form,
            /// 090807, in dump output.
            /// </summary>
            public byte[] asn1PublicKey, certDer, dataValue = { 9, 8, 7 };
        }

        private static uint CreateObject(PKCS11Wrapper w, uint s, params (CK_ATTRIBUTE_TYPE, object)[] values)
        {
            // The createAttribute overload is picked from each value's runtime type. Strings are
            // written as ASCII, and anything that is not bool, uint or string must be a byte[] or
            // the cast throws.
            CK_ATTRIBUTE?[] t = new CK_ATTRIBUTE?[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                var (type, v) = values[i];
                if (v is bool b) PKCS11CKAUtils.createAttribute(type, b, out t[i]);
                else if (v is uint u) PKCS11CKAUtils.createAttribute(type, u, out t[i]);
                else if (v is string str) PKCS11CKAUtils.createAttribute(type, str, Encoding.ASCII, out t[i]);
                else PKCS11CKAUtils.createAttribute(type, (byte[])v, out t[i]);
            }
            uint h = 0;
            // The handle starts at 0 and is set by C_CreateObject. The template is destroyed only
            // after the object exists.
            Assert.Equal(RC.OK, w.C_CreateObject(s, t, (uint)t.Length, ref h));
            PKCS11CKAUtils.destroyAttributes(ref t);
            return h;
        }

        /// <summary>Key pair, a certificate and a data object on the token.</summary>
        private static Content Populate(PKCS11Wrapper w, uint s)
        {
            var c = new Content();
            // A 1024-bit key pair; the out value holds its DER RSAPublicKey, which the signing
            // test uses to verify.
            var args = new PKCS11RSAKeyPairArgs { keySize = 1024 };
            Assert.Equal(RC.OK, PKCS11Utilities.createRSAKeyPair(w, s, ref args, ref c.hPub, ref c.hPriv, out c.asn1PublicKey));

            using RSA rsa = RSA.Create(1024);
            // The certificate is signed by a .NET key, not the token key; only its bytes are
            // stored on the token.
            var req = new CertificateRequest("CN=Wrapper Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            c.certDer = cert.RawData;
            // CKA_CERTIFICATE_TYPE 0 is CKC_X_509 in PKCS#11. CKA_TOKEN true makes this and the
            // data object persistent token objects rather than session objects.
            c.hCert = CreateObject(w, s, (CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)CK_OBJECT.CKO_CERTIFICATE), (CK_ATTRIBUTE_TYPE.CKA_CERTIFICATE_TYPE, 0u),
                (CK_ATTRIBUTE_TYPE.CKA_TOKEN, true), (CK_ATTRIBUTE_TYPE.CKA_SUBJECT, cert.SubjectName.RawData), (CK_ATTRIBUTE_TYPE.CKA_VALUE, c.certDer));
            c.hData = CreateObject(w, s, (CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)CK_OBJECT.CKO_DATA), (CK_ATTRIBUTE_TYPE.CKA_TOKEN, true),
                (CK_ATTRIBUTE_TYPE.CKA_LABEL, "container-1"), (CK_ATTRIBUTE_TYPE.CKA_VALUE, c.dataValue));
            return c;
        }

        /// <summary>
        /// Loading the module does not initialize it; slots can be listed only after C_Initialize.
        /// </summary>
        [Fact]
        public void GetAllCardReaders_ListsTheTokenSlotWithItsSlotInfo()
        {
            var token = new SoftHsmToken();
            var w = new PKCS11Wrapper();
            Assert.Equal(RC.OK, w.initPKCS11Library(SoftHsmToken.Module));
            // loadedLibrary holds the file name, not the full module path.
            Assert.Equal("libsofthsm2.so", w.loadedLibrary);
            // Before C_Initialize the call reports the PKCS#11 error and leaves slots null.
            Assert.Equal(RC.CKR_CRYPTOKI_NOT_INITIALIZED, PKCS11Utilities.getAllCardReaders(w, out List<P11SlotDetails> slots));
            Assert.Null(slots);

            Assert.Equal(RC.OK, w.C_Initialize(null));
            try
            {
                Assert.Equal(RC.OK, PKCS11Utilities.getAllCardReaders(w, out slots));
                // The slot is picked by ID, because the list may hold slots other than this
                // token's.
                P11SlotDetails slot = slots.Single(x => x.slotID == token.SlotId);
                // PKCS#11 pads slotDescription with spaces, so it is trimmed before comparing with
                // the reader name.
                Assert.Equal(token.ReaderName, slot.slotInfo.slotDescription.Trim());
                Assert.True(slot.flags.HasFlag(P11CommonContentFlags.HAS_SLOT_INFO));

                string dump = CaptureConsole(() => PKCS11Utilities.dumpP11SlotDetails(ref slot));
                Assert.Contains(token.ReaderName, dump);
                // The dump includes the slot's manufacturer text as well as its description.
                Assert.Contains("SoftHSM project", dump);

                // A null wrapper is rejected with ARGUMENTS_BAD before any module call.
                Assert.Equal(RC.ARGUMENTS_BAD, PKCS11Utilities.getAllCardReaders(null, out slots));
            }
            finally
            {
                w.uninitPKCS11Library();
            }
            Assert.False(w.isInitialized);
        }

        /// <summary>
        /// One request is reused through success, a kept session, teardown, an action failure and a
        /// wrong PIN.
        /// </summary>
        [Fact]
        public void ExecuteP11Action_RunsOnLoggedInSessionAndTearsDownOnFailure()
        {
            var token = new SoftHsmToken();
            P11ActionRequestResponse o = Request(token);
            PKCS11Wrapper w = o.supportedCard.wrapper;
            // seen starts at a state the logged-in session cannot report, so the check below
            // passes only if the probe ran.
            CK_STATE seen = CK_STATE.CKS_RO_PUBLIC_SESSION;
            P11SessionActionDelegate probe = (P11ActionRequestResponse opt, P11SupportedCard c, ref uint s, object a) =>
            {
                var info = new CK_SESSION_INFO();
                RC rv = c.wrapper.C_GetSessionInfo(s, ref info);
                seen = info.state;
                return rv;
            };

            Assert.Equal(RC.OK, PKCS11Utilities.ExecuteP11Action(o, null, probe));
            Assert.Equal(CK_STATE.CKS_RW_USER_FUNCTIONS, seen);
            // After success the session handle and the PIN used are kept in the request and the
            // card.
            Assert.NotEqual(0u, o.session);
            Assert.Equal(OpenFlags, o.flagsProcessed);
            Assert.Equal(SoftHsmToken.UserPin, o.supportedCard.slotDetails.tokenDetails.pin);

            // KEY_NOT_EXIST (empty card) counts as success: the session stays open.
            uint session = o.session;
            // KEY_NOT_EXIST is passed back to the caller, but the session is not torn down.
            Assert.Equal(RC.KEY_NOT_EXIST, PKCS11Utilities.ExecuteP11Action(o, null, (P11ActionRequestResponse opt, P11SupportedCard c, ref uint s, object a) => RC.KEY_NOT_EXIST));
            Assert.Equal(session, o.session);

            // Teardown zeroes the session, finalizes the library and resets the PIN type to
            // PKCSNULLPIN.
            Assert.Equal(RC.OK, PKCS11Utilities.FinalizeP11ActionRequestResponse(o, CloseFlags));
            Assert.Equal(0u, o.session);
            Assert.False(w.isInitialized);
            Assert.Equal(CK_USER_TYPE.PKCSNULLPIN, o.supportedCard.slotDetails.tokenDetails.pinType);

            // The action's failure tears down what the call set up.
            o.flags = OpenFlags;
            // The action's own return code comes back, and the session and library it needed are
            // already closed.
            Assert.Equal(RC.FUNCTION_FAILED, PKCS11Utilities.ExecuteP11Action(o, null, (P11ActionRequestResponse opt, P11SupportedCard c, ref uint s, object a) => RC.FUNCTION_FAILED));
            Assert.Equal(0u, o.session);
            Assert.False(w.isInitialized);

            // A wrong PIN: the action never runs and nothing stays open.
            bool ran = false;
            o.flags = OpenFlags;
            o.pin = "0000";
            // Login fails with PIN_INCORRECT, so the action is never called and the earlier setup
            // is undone.
            Assert.Equal(RC.PIN_INCORRECT, PKCS11Utilities.ExecuteP11Action(o, null, (P11ActionRequestResponse opt, P11SupportedCard c, ref uint s, object a) => { ran = true; return RC.OK; }));
            Assert.False(ran);
            Assert.Equal(0u, o.session);
            Assert.False(w.isInitialized);
            // Unloads the module, which the failed calls left finalized but still loaded.
            w.uninitPKCS11Library();
        }

        [Fact]
        public void CreateRSAKeyPair_BothOverloads_PublicKeyMatchesToken()
        {
            // The token is discarded; the wrapper holds the session for the rest of the test.
            P11ActionRequestResponse o = Open(out _);
            PKCS11Wrapper w = o.supportedCard.wrapper;
            try
            {
                uint hPub = 0, hPriv = 0;
                var args = new PKCS11RSAKeyPairArgs { keySize = 1024 };
                // The overload without an out key puts the new handles into hPub and hPriv.
                Assert.Equal(RC.OK, PKCS11Utilities.createRSAKeyPair(w, o.session, ref args, ref hPub, ref hPriv));
                Assert.NotEqual(0u, hPub);
                Assert.NotEqual(0u, hPriv);

                args = new PKCS11RSAKeyPairArgs { keySize = 2048 };
                // The out DER key must match the CKA_MODULUS and CKA_PUBLIC_EXPONENT read back
                // from the token object.
                Assert.Equal(RC.OK, PKCS11Utilities.createRSAKeyPair(w, o.session, ref args, ref hPub, ref hPriv, out byte[] asn1));
                PKCS11ObjectContainer pub = null;
                Assert.Equal(RC.OK, PKCS11Utilities.getObjectAttributesByObjectHandle(w, o.session, hPub, PKCS11CKAUtils.createPublicKeyAttributesTemplate(), ref pub));
                using RSA rsa = RSA.Create();
                rsa.ImportRSAPublicKey(asn1, out int read);
                Assert.Equal(asn1.Length, read);
                RSAParameters p = rsa.ExportParameters(false);
                Assert.Equal(Value(pub, CK_ATTRIBUTE_TYPE.CKA_MODULUS), p.Modulus);
                Assert.Equal(Value(pub, CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT), p.Exponent);
                Assert.Equal(2048, rsa.KeySize);

                // A size of 0 is refused with KEY_SIZE_RANGE, while a size of 1 gets some other
                // non-OK code from the module.
                args.keySize = 0;
                Assert.Equal(RC.KEY_SIZE_RANGE, PKCS11Utilities.createRSAKeyPair(w, o.session, ref args, ref hPub, ref hPriv));
                args.keySize = 1; // refused by the module
                Assert.NotEqual(RC.OK, PKCS11Utilities.createRSAKeyPair(w, o.session, ref args, ref hPub, ref hPriv, out asn1));
                // On failure the DER output is null, not an empty array.
                Assert.Null(asn1);
                // An unknown session handle gives SESSION_HANDLE_INVALID; after these failed calls
                // hPub holds 0.
                Assert.Equal(RC.SESSION_HANDLE_INVALID, PKCS11Utilities.createRSAKeyPair(w, 0xBAD, ref args, ref hPub, ref hPriv));
                Assert.Equal(0u, hPub);
            }
            finally
            {
                Close(o);
            }
        }

        /// <summary>
        /// Covers every enumeration overload and each conversion from container to .NET type on one
        /// populated token.
        /// </summary>
        [Fact]
        public void EnumerateAndReadContent_AllOverloadsAndConversions()
        {
            P11ActionRequestResponse o = Open(out _);
            PKCS11Wrapper w = o.supportedCard.wrapper;
            P11TokenDetails td = o.supportedCard.slotDetails.tokenDetails;
            uint s = o.session;
            try
            {
                Content c = Populate(w, s);

                List<PKCS11ObjectContainer> all = null;
                Assert.Equal(RC.OK, PKCS11Utilities.enumerateCardContent(w, td, s, null, P11ENUMERATE.ALL_CLASS_OBJECTS_AND_ATTRIBUTES, ref all));
                // Populate created exactly four objects: public key, private key, certificate and
                // data.
                Assert.Equal(4, all.Count);
                PKCS11ObjectContainer pub = all.Single(x => x.getClassType() == CK_OBJECT.CKO_PUBLIC_KEY);
                PKCS11ObjectContainer cert = all.Single(x => x.getClassType() == CK_OBJECT.CKO_CERTIFICATE);
                PKCS11ObjectContainer data = all.Single(x => x.getClassType() == CK_OBJECT.CKO_DATA);
                // {1, 0, 1} is 65537, the exponent the key pair got without an explicit exponent
                // argument.
                Assert.Equal(new byte[] { 1, 0, 1 }, Value(pub, CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT));
                // Boolean attributes come back as one byte; 1 means the private key can sign.
                Assert.Equal(new byte[] { 1 }, Value(all.Single(x => x.getClassType() == CK_OBJECT.CKO_PRIVATE_KEY), CK_ATTRIBUTE_TYPE.CKA_SIGN));

                Assert.Equal(RC.OK, PKCS11Utilities.P11ObjectContainerToCertPublicKey(pub, out PublicKey pk));
                using (RSA rsa = pk.GetRSAPublicKey())
                    Assert.Equal(Value(pub, CK_ATTRIBUTE_TYPE.CKA_MODULUS), rsa.ExportParameters(false).Modulus);
                Assert.Equal(RC.OK, PKCS11Utilities.P11ObjectContainerToX509Certificate2(cert, out X509Certificate2 x509));
                Assert.Equal(c.certDer, x509.RawData);
                Assert.Equal(RC.OK, PKCS11Utilities.P11ObjectContainerGetCKA_VALUEAsByteArray(data, out byte[] value));
                Assert.Equal(c.dataValue, value);
                // A public key has no CKA_VALUE, so the call fails and value is null.
                Assert.NotEqual(RC.OK, PKCS11Utilities.P11ObjectContainerGetCKA_VALUEAsByteArray(pub, out value));
                Assert.Null(value);

                string dump = CaptureConsole(() => PKCS11Utilities.dumpP11ObjectContainers(ref all));
                Assert.Contains("CKA_MODULUS", dump);
                Assert.Contains(Convert.ToHexString(c.dataValue), dump);
                dump = CaptureConsole(() => PKCS11Utilities.dumpP11ObjectContainer(ref data));
                Assert.Contains("CKA_LABEL", dump);

                // Handles and CKA_CLASS only, then the attributes read on demand.
                List<PKCS11ObjectContainer> keys = null;
                // ALL_CLASS_OBJECTS with a class filter fills each container with only its
                // CKA_CLASS attribute.
                Assert.Equal(RC.OK, PKCS11Utilities.enumerateCardContent(w, td, s, new[] { CK_OBJECT.CKO_PUBLIC_KEY }, P11ENUMERATE.ALL_CLASS_OBJECTS, ref keys));
                PKCS11ObjectContainer key = keys.Single();
                Assert.Equal(1, key.getAttributeCount());
                // EXPECTEDCOUNT is used with the public-key template, whose attributes the key
                // has. ANYCOUNT below accepts the all-attributes template, whose attributes the
                // key need not all have.
                Assert.Equal(RC.OK, PKCS11Utilities.getObjectAttributesByObjectContainer(w, s, PKCS11CKAUtils.createPublicKeyAttributesTemplate(), P11ATTRIBSRCH.OPTION_EXPECTEDCOUNT, ref key));
                Assert.Equal(Value(pub, CK_ATTRIBUTE_TYPE.CKA_MODULUS), Value(key, CK_ATTRIBUTE_TYPE.CKA_MODULUS));
                Assert.Equal(RC.OK, PKCS11Utilities.getObjectAttributesByObjectContainer(w, s, PKCS11CKAUtils.createAllAttributesTemplate(), P11ATTRIBSRCH.OPTION_ANYCOUNT, ref key));
                Assert.Equal(new byte[] { 1, 0, 1 }, Value(key, CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT));

                PKCS11ObjectContainer byHandle = null;
                Assert.Equal(RC.OK, PKCS11Utilities.getObjectAttributesByObjectHandle(w, s, c.hData, PKCS11CKAUtils.createAllAttributesTemplate(), ref byHandle));
                Assert.Equal(c.dataValue, Value(byHandle, CK_ATTRIBUTE_TYPE.CKA_VALUE));
                // The same template, turned into nullable entries, goes through the other overload
                // of the handle lookup.
                CK_ATTRIBUTE?[] nullableTemplate = PKCS11CKAUtils.createAllAttributesTemplate().Select(x => (CK_ATTRIBUTE?)x).ToArray();
                byHandle = null;
                Assert.Equal(RC.OK, PKCS11Utilities.getObjectAttributesByObjectHandle(w, s, c.hCert, nullableTemplate, ref byHandle));
                Assert.Equal(c.certDer, Value(byHandle, CK_ATTRIBUTE_TYPE.CKA_VALUE));

                // Callback enumeration keeps only what the callback marks as used.
                List<PKCS11ObjectContainer> kept = null;
                // Only containers whose use flag the callback sets are kept, so the list holds the
                // private key alone.
                onObjectDetectedExDelegate keepPrivate = (PKCS11Wrapper ww, P11TokenDetails d, uint ss, ref PKCS11ObjectContainer ob, ref bool use, ref P11ObjectDetectedResult r) =>
                {
                    use = ob.getClassType() == CK_OBJECT.CKO_PRIVATE_KEY;
                    return RC.OK;
                };
                Assert.Equal(RC.OK, PKCS11Utilities.enumerateCardContent(w, td, s, null, P11ENUMERATE.CONTINUE_UNTIL_END, keepPrivate, ref kept));
                Assert.Equal(c.hPriv, kept.Single().getObjectHandle());

                // Handle enumeration with a find template.
                var handles = new List<uint>();
                PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)CK_OBJECT.CKO_CERTIFICATE, out CK_ATTRIBUTE? cls);
                CK_ATTRIBUTE[] find = { cls.Value };
                // The handle callback gets each match of the one-attribute find template; only the
                // certificate matches.
                Assert.Equal(RC.OK, PKCS11Utilities.enumerateCardContent(w, td, s, find, 1, (PKCS11Wrapper ww, P11TokenDetails d, uint ss, uint h, ref P11ObjectDetectedResult r) => { handles.Add(h); return RC.OK; }));
                PKCS11CKAUtils.destroyAttributes(ref find);
                Assert.Equal(new[] { c.hCert }, handles);

                List<PKCS11ObjectContainer> found = null;
                // getClassObjects returns handles by class; getClassObjectsAndAttributes also
                // reads attributes, such as the certificate's DER.
                Assert.Equal(RC.OK, PKCS11Utilities.getClassObjects(w, s, new[] { CK_OBJECT.CKO_DATA }, ref found));
                Assert.Equal(c.hData, found.Single().getObjectHandle());
                found = null;
                Assert.Equal(RC.OK, PKCS11Utilities.getClassObjectsAndAttributes(w, s, new[] { CK_OBJECT.CKO_CERTIFICATE }, ref found));
                Assert.Equal(c.certDer, Value(found.Single(), CK_ATTRIBUTE_TYPE.CKA_VALUE));

                // Session 0 is refused as invalid, and the UNKNOWN option as OPTION_INVALID.
                Assert.Equal(RC.SESSION_HANDLE_INVALID, PKCS11Utilities.enumerateCardContent(w, td, 0, null, P11ENUMERATE.ALL_CLASS_OBJECTS, ref found));
                Assert.Equal(RC.OPTION_INVALID, PKCS11Utilities.enumerateCardContent(w, td, s, null, P11ENUMERATE.UNKNOWN, ref found));
            }
            finally
            {
                Close(o);
            }
        }

        /// <summary>
        /// A token with no objects returns KEY_NOT_EXIST from each enumeration call, not OK with an
        /// empty list.
        /// </summary>
        [Fact]
        public void EnumerateContent_EmptyTokenAnswersKeyNotExist()
        {
            P11ActionRequestResponse o = Open(out _);
            PKCS11Wrapper w = o.supportedCard.wrapper;
            P11TokenDetails td = o.supportedCard.slotDetails.tokenDetails;
            try
            {
                List<PKCS11ObjectContainer> found = null;
                Assert.Equal(RC.KEY_NOT_EXIST, PKCS11Utilities.enumerateCardContent(w, td, o.session, null, P11ENUMERATE.ALL_CLASS_OBJECTS_AND_ATTRIBUTES, ref found));
                Assert.Equal(RC.KEY_NOT_EXIST, PKCS11Utilities.enumerateCardContent(w, td, o.session, null, P11ENUMERATE.PUBLIC_PRIVATE_KEYS,
                    (PKCS11Wrapper ww, P11TokenDetails d, uint ss, ref PKCS11ObjectContainer ob, ref bool use, ref P11ObjectDetectedResult r) => RC.OK, ref found));
                Assert.Equal(RC.KEY_NOT_EXIST, PKCS11Utilities.getClassObjects(w, o.session, null, ref found));
                Assert.Equal(RC.KEY_NOT_EXIST, PKCS11Utilities.getClassObjectsAndAttributes(w, o.session, null, ref found));
                // No call sets found on an empty token, so it stays null.
                Assert.Null(found);
            }
            finally
            {
                Close(o);
            }
        }

        [Fact]
        public void SignData_Sha256RsaPkcs_VerifiesWithTokenPublicKey()
        {
            P11ActionRequestResponse o = Open(out _);
            PKCS11Wrapper w = o.supportedCard.wrapper;
            try
            {
                Content c = Populate(w, o.session);
                byte[] data = Encoding.ASCII.GetBytes("data to be signed");
                // CKM_SHA256_RSA_PKCS makes the token hash with SHA-256 and apply PKCS#1 v1.5
                // padding, so the raw data is passed in.
                var mech = new CK_MECHANISM { mechanism = CK_MECHANISM_TYPE.CKM_SHA256_RSA_PKCS, pParameter = IntPtr.Zero, ulParameterLen = 0 };

                Assert.Equal(RC.OK, PKCS11Utilities.signData(w, o.session, c.hPriv, ref mech, data, out byte[] signature));
                using RSA rsa = RSA.Create();
                rsa.ImportRSAPublicKey(c.asn1PublicKey, out _);
                // A 1024-bit key gives a 128-byte signature, which the DER public key from
                // Populate verifies.
                Assert.Equal(128, signature.Length);
                Assert.True(rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

                // Handle 0 is refused as KEY_HANDLE_INVALID. A data object handle also fails, and
                // signature is null.
                Assert.Equal(RC.KEY_HANDLE_INVALID, PKCS11Utilities.signData(w, o.session, 0, ref mech, data, out signature));
                Assert.NotEqual(RC.OK, PKCS11Utilities.signData(w, o.session, c.hData, ref mech, data, out signature));
                Assert.Null(signature);
                // After clear the mechanism is not one the module accepts, so the call fails with
                // CKR_MECHANISM_INVALID.
                mech.clear();
                Assert.Equal(RC.CKR_MECHANISM_INVALID, PKCS11Utilities.signData(w, o.session, c.hPriv, ref mech, data, out signature));
            }
            finally
            {
                Close(o);
            }
        }

        [Fact]
        public void DeleteAllContent_BothVariantsLeaveTheTokenEmpty()
        {
            P11ActionRequestResponse o = Open(out _);
            PKCS11Wrapper w = o.supportedCard.wrapper;
            P11TokenDetails td = o.supportedCard.slotDetails.tokenDetails;
            try
            {
                List<PKCS11ObjectContainer> found = null;
                Populate(w, o.session);
                // Each delete variant gets its own populated token, and afterwards neither leaves
                // any object to find.
                Assert.Equal(RC.OK, PKCS11Utilities.deleteAllCSPCardContent(w, td, o.session));
                Assert.Equal(RC.KEY_NOT_EXIST, PKCS11Utilities.getClassObjects(w, o.session, null, ref found));

                Populate(w, o.session);
                Assert.Equal(RC.OK, PKCS11Utilities.deleteAllCardContent(w, td, o.session));
                Assert.Equal(RC.KEY_NOT_EXIST, PKCS11Utilities.getClassObjects(w, o.session, null, ref found));

                // On an empty token the CSP variant returns KEY_NOT_EXIST, while
                // deleteAllCardContent still returns OK.
                Assert.Equal(RC.KEY_NOT_EXIST, PKCS11Utilities.deleteAllCSPCardContent(w, td, o.session));
                Assert.Equal(RC.OK, PKCS11Utilities.deleteAllCardContent(w, td, o.session));
            }
            finally
            {
                Close(o);
            }
        }
    }
}
