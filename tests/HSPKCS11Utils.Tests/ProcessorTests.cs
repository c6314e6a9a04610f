/*
 * Drives P11CSPKeyContainerHandler against a SoftHSM token found through the smart card registry.
 * The constructor loads the registry only when it has not been loaded yet. Open takes the first
 * detected reader's card and opens a session through ExecuteP11Action with a callback that does
 * nothing, then binds the handler to that card's content processor. Dispose ends the session and
 * finalizes, but only if Open ran. The facts create key pairs with CSRs, issue certificates from a
 * throwaway CA, import, search, delete, change PINs and read token details. ObjectCount checks the
 * token's object total after each step. The last two facts check that an unbound handler refuses
 * each listed call and that each card lookup returns the registry's own processor.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HSPKCS11Wrapper;
using HSSmartCardRegistryXML;
using HSUtils;
using SmartCardInfo;
using Xunit;

namespace HSPKCS11Utils.Tests
{
    /// <summary>
    /// Issue 6: the handler's jobs through the registry's card content processor
    /// (P11TokenCSPKeyContainerProcessor) on a fresh SoftHSM token, in a session opened (and by
    /// default logged in as user) through ExecuteP11Action.
    /// </summary>
    public class ProcessorTests : IDisposable
    {
        private const PKCS11ReturnCode OK = PKCS11ReturnCode.CKR_OK;

        private readonly SoftHsmToken _token = new SoftHsmToken("PROCJOBS");
        private readonly P11CSPKeyContainerHandler _handler = new P11CSPKeyContainerHandler();
        private P11SupportedCard _card;
        /// <summary>
        /// Set only by Open. While it is null, Dispose has nothing to end, which is the case in
        /// facts that never call Open.
        /// </summary>
        private P11ActionRequestResponse _options;
        private uint _session;

        /// <summary>
        /// Shorthands that are only valid after Open has filled _card.
        /// </summary>
        private PKCS11Wrapper W => _card.wrapper;
        private P11TokenDetails TD => _card.slotDetails.tokenDetails;

        public ProcessorTests()
        {
            // smartCardRegistry is static, so the first instance that finds it null loads it and
            // later facts reuse it.
            if (SmartCardConfigXMLUtils.smartCardRegistry == null)
                Assert.Equal(CommonReturnCode.OK, SmartCardConfigXMLUtils.LoadSmartCardRegistry());
        }

        /// <summary>Finds the token, opens a session (logged in as loginAs unless null) and binds the handler.</summary>
        private void Open(CK_USER_TYPE? loginAs = CK_USER_TYPE.CKU_USER)
        {
            // The OnGetP11CSPProviderForDetectedSmartCard callback is what is expected to attach
            // the registry's processor to the card, as CspLookups_GiveTheRegistrysProcessor
            // checks.
            Assert.Equal(OK, PKCS11Utilities.getP11SupportedCardForFirstDetectedReader(null, out _card, PKCS11Utilities.OnGetP11CSPProviderForDetectedSmartCard));
            _options = new P11ActionRequestResponse
            {
                supportedCard = _card,
                flags = P11ActionFlags.CREATE_SESSION | (loginAs == null ? P11ActionFlags.NONE : P11ActionFlags.LOG_IN),
                pinType = loginAs ?? CK_USER_TYPE.CKU_USER,
                pin = loginAs == CK_USER_TYPE.CKU_SO ? SoftHsmToken.SoPin : SoftHsmToken.UserPin
            };
            // The action returns OK without doing anything. The call is made for its
            // CREATE_SESSION and LOG_IN effects, and the opened session is read back from
            // _options.
            Assert.Equal(OK, PKCS11Utilities.ExecuteP11Action(_options, null, (P11ActionRequestResponse o, P11SupportedCard c, ref uint s, object a) => OK));
            _session = _options.session;
            Assert.Equal(OK, _handler.Initialize(_card.cardContentProcessor));
        }

        public void Dispose()
        {
            if (_options == null) return;
            // The flags are replaced, not combined, so cleanup asks only to destroy the session
            // and finalize.
            _options.flags = P11ActionFlags.DESTROY_SESSION | P11ActionFlags.FINALIZE;
            PKCS11Utilities.FinalizeP11ActionRequestResponse(_options, P11ActionFlags.NONE);
        }

        private static P11ContentEntryKeyDetails KeyDetails() => new P11ContentEntryKeyDetails
        {
            keyPairSize = P11KeyPairSize.KeySize1024Bit,
            keyPairType = P11KeyPairType.AUTHENTICATION,
            P11KeyType = CK_KEY_TYPE.CKK_RSA
        };

        /// <summary>
        /// CSRFormat is left at its default. CreateEntry loads the result as PEM, so the default is
        /// expected to give PEM text.
        /// </summary>
        private static P11CSRDetails CsrDetails() => new P11CSRDetails
        {
            signingMechanism = new CK_MECHANISM { mechanism = CK_MECHANISM_TYPE.CKM_SHA256_RSA_PKCS, pParameter = IntPtr.Zero, ulParameterLen = 0 },
            signatureAlgorithmOID = "1.2.840.113549.1.1.11"
        };

        /// <summary>Creates the entry's key pair and returns its CSR, checked to verify.</summary>
        private CertificateRequest CreateEntry(string id)
        {
            Assert.Equal(OK, _handler.CreateAssociatedKeyPairAndCSR(W, TD, ref _session, id, KeyDetails(), "CN=" + id + ", O=HS Test", CsrDetails(), out string csr));
            // LoadSigningRequestPem with default options verifies the request's signature with
            // PKCS#1 padding, so a bad signature fails here.
            return CertificateRequest.LoadSigningRequestPem(csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
        }

        private IP11CardContentEntry Find(byte[] id, bool partial = false)
        {
            Assert.Equal(OK, _handler.GetFirstAssociatedCardContentEntryByAssociationID(W, TD, _session, id, partial, out IP11CardContentEntry entry));
            return entry;
        }

        private int ObjectCount()
        {
            List<PKCS11ObjectContainer> objs = null;
            // The enumeration's return code is ignored, and a null list counts as zero objects.
            PKCS11Utilities.enumerateCardContent(W, TD, _session, null, P11ENUMERATE.ALL_CLASS_OBJECTS, ref objs);
            return objs?.Count ?? 0;
        }

        private static X509Certificate2 Issue(CertificateRequest csr)
        {
            using RSA caKey = RSA.Create(2048);
            CertificateRequest caReq = new CertificateRequest("CN=HS Test CA, O=HS Test", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The CA is marked as a CA with no path length limit, and the extension is critical.
            caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using X509Certificate2 ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            // Each call makes a new self-signed CA and signs with the fixed serial 01 23 45. The
            // returned certificate holds no private key, and the CA is disposed on return.
            return csr.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), new byte[] { 0x01, 0x23, 0x45 });
        }

        /// <summary>
        /// String IDs are expected to be stored as their ASCII bytes, so Find(Bytes("alpha")) finds
        /// the entry created with "alpha".
        /// </summary>
        private static byte[] Bytes(string id) => Encoding.ASCII.GetBytes(id);

        [Fact]
        public void CreateKeyPairAndCSR_StringAndByteID()
        {
            Open();
            CertificateRequest csr = CreateEntry("alpha");
            Assert.Equal("CN=alpha, O=HS Test", csr.SubjectName.Name);
            // The CSR's key must equal the public key the handler reports for the stored entry.
            Assert.Equal(Find(Bytes("alpha")).publicKey.EncodedKeyValue.RawData, csr.PublicKey.EncodedKeyValue.RawData);

            // 0xFE and 0x80 are above 0x7F, so this ID is not ASCII text and goes through the
            // byte[] overload.
            byte[] binaryID = { 0x01, 0xFE, 0x80, 0x42 };
            Assert.Equal(OK, _handler.CreateAssociatedKeyPairAndCSR(W, TD, ref _session, binaryID, KeyDetails(), "CN=Binary", CsrDetails(), out string pem));
            csr = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256);
            Assert.Equal(Find(binaryID).publicKey.EncodedKeyValue.RawData, csr.PublicKey.EncodedKeyValue.RawData);

            // The same ID again: refused before anything is created.
            int count = ObjectCount();
            // Worked count: two entries make six objects, three per key pair created with its CSR.
            Assert.Equal(6, count);
            // A duplicate ID, as a string or as bytes, gives CKR_ARGUMENTS_BAD, leaves pem null
            // and leaves the object count unchanged.
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, _handler.CreateAssociatedKeyPairAndCSR(W, TD, ref _session, "alpha", KeyDetails(), "CN=alpha", CsrDetails(), out pem));
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, _handler.CreateAssociatedKeyPairAndCSR(W, TD, ref _session, binaryID, KeyDetails(), "CN=Binary", CsrDetails(), out pem));
            Assert.Null(pem);
            Assert.Equal(count, ObjectCount());
        }

        [Fact]
        public void SearchesFindTheSecondOfThreeEntries()
        {
            Open();
            foreach (string id in new[] { "alpha", "bravo", "charlie" })
                CreateEntry(id);

            // Flags of an entry that has a key pair but no certificate.
            const P11ContentEntryFlags keyPairFlags = P11ContentEntryFlags.CONTAINER | P11ContentEntryFlags.PUBLIC_KEY | P11ContentEntryFlags.PRIVATE_KEY;
            IP11CardContentEntry entry = Find(Bytes("bravo"));
            Assert.Equal("bravo", Encoding.ASCII.GetString(entry.associationID));
            Assert.Equal(keyPairFlags, entry.contentFlags);
            Assert.NotNull(entry.publicKey);
            Assert.NotNull(entry.privateKeyObject);
            Assert.Null(entry.X509Certificate);
            // "bra" is only the start of "bravo"; the partial search finds bravo's entry.
            Assert.Equal(entry.associationID, Find(Bytes("bra"), true).associationID);

            // Two differently cased methods are called. ...ByassociationID takes no search flags.
            // ...ByAssociationID takes a P11CONTENTSRCH filter, and here GET_PUBLIC_KEY cuts the
            // entry down to CONTAINER and PUBLIC_KEY.
            Assert.Equal(OK, _handler.GetAllAssociatedCardContentEntriesByassociationID(W, TD, _session, Bytes("bravo"), false, out List<IP11CardContentEntry> found));
            Assert.Equal("bravo", Encoding.ASCII.GetString(Assert.Single(found).associationID));
            Assert.Equal(OK, _handler.GetAllAssociatedCardContentEntriesByAssociationID(W, TD, _session, Bytes("bra"), true, P11CONTENTSRCH.GET_PUBLIC_KEY, out found));
            Assert.Equal(P11ContentEntryFlags.CONTAINER | P11ContentEntryFlags.PUBLIC_KEY, Assert.Single(found).contentFlags);

            Assert.Equal(OK, _handler.GetAllAssociatedCardContentEntries(W, TD, _session, out found));
            // Entries come back in no order the test relies on, so the IDs are sorted before they
            // are compared.
            Assert.Equal(new[] { "alpha", "bravo", "charlie" }, found.Select(e => Encoding.ASCII.GetString(e.associationID)).OrderBy(s => s));
            Assert.All(found, e => Assert.Equal(keyPairFlags, e.contentFlags));
            Assert.Equal(OK, _handler.GetFirstAssociatedCardContentEntry(W, TD, _session, out entry));
            Assert.Equal(keyPairFlags, entry.contentFlags);

            // With the string overload, an ID that is absent lets the enumeration list all three
            // entries and return OK. An ID that exists halts it with CKR_ARGUMENTS_BAD_ID.
            Assert.Equal(OK, _handler.EnumerateAssociatedCardContentEntriesHaltIfMatchFound(W, TD, _session, "delta", P11CONTENTSRCH.FILTER_CONTENT, out found));
            Assert.Equal(3, found.Count);
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD_ID, _handler.EnumerateAssociatedCardContentEntriesHaltIfMatchFound(W, TD, _session, "bravo", P11CONTENTSRCH.FILTER_CONTENT, out found));

            // An unknown ID finds no entry.
            Assert.NotEqual(OK, _handler.GetFirstAssociatedCardContentEntryByAssociationID(W, TD, _session, Bytes("delta"), false, out entry));
            // entry still held a result from GetFirstAssociatedCardContentEntry, so this checks
            // that a failed lookup resets it to null.
            Assert.Null(entry);

            TextWriter console = Console.Out;
            StringWriter dump = new StringWriter();
            Console.SetOut(dump);
            // finally puts the console back even if the dump throws, so later output is not
            // captured.
            try { Find(Bytes("bravo")).dumpCardContentEntry(); } finally { Console.SetOut(console); }
            Assert.Contains("*** Public Key Info ***", dump.ToString());
            // A failure inside the dump is expected to show as printed text, not as a thrown
            // exception, so its absence is checked in the output.
            Assert.DoesNotContain("Exception Occurred", dump.ToString());
        }

        [Fact]
        public void ImportCertificate_EachOverload()
        {
            Open();
            string[] ids = { "imp-1", "imp-2", "imp-3", "imp-4" };
            X509Certificate2[] certs = ids.Select(id => Issue(CreateEntry(id))).ToArray();

            // Four combinations: string ID with DER bytes, byte ID with DER bytes, string ID with
            // PEM text, and byte ID with bare base64 text.
            Assert.Equal(OK, _handler.ImportCertificateAndAssociateWithContentEntry(W, TD, _session, ids[0], certs[0].RawData));
            Assert.Equal(OK, _handler.ImportCertificateAndAssociateWithContentEntry(W, TD, _session, Bytes(ids[1]), certs[1].RawData));
            Assert.Equal(OK, _handler.ImportCertificateAndAssociateWithContentEntry(W, TD, _session, ids[2], certs[2].ExportCertificatePem()));
            Assert.Equal(OK, _handler.ImportCertificateAndAssociateWithContentEntry(W, TD, _session, Bytes(ids[3]), Convert.ToBase64String(certs[3].RawData)));

            for (int i = 0; i < ids.Length; i++)
            {
                IP11CardContentEntry entry = Find(Bytes(ids[i]));
                Assert.True(entry.contentFlags.HasFlag(P11ContentEntryFlags.CERTIFICATE));
                // Each entry gains the CERTIFICATE flag and holds the same certificate that was
                // issued for its ID.
                Assert.Equal(certs[i].Thumbprint, entry.X509Certificate.Thumbprint);
            }

            // A certificate for an ID with no entry is not imported; the lookup's code is returned.
            int count = ObjectCount();
            // The lookup's CKR_NO_OBJECTS_FOUND comes back unchanged, and the object count shows
            // nothing was written.
            Assert.Equal(PKCS11ReturnCode.CKR_NO_OBJECTS_FOUND, _handler.ImportCertificateAndAssociateWithContentEntry(W, TD, _session, "nobody", certs[0].RawData));
            Assert.Equal(count, ObjectCount());
        }

        [Fact]
        public void DeleteOneEntryThenAll()
        {
            Open();
            CreateEntry("keep");
            X509Certificate2 cert = Issue(CreateEntry("drop"));
            Assert.Equal(OK, _handler.ImportCertificateAndAssociateWithContentEntry(W, TD, _session, "drop", cert.RawData));
            // Worked count: 3 objects for keep, 3 for drop and 1 for drop's certificate make 7.
            Assert.Equal(7, ObjectCount());

            Assert.Equal(OK, _handler.DeleteAssociatedCardContentByAssociationID(W, TD, _session, Bytes("drop"), false));
            // Deleting drop removes its key pair objects and its certificate, 7 - 4 = 3, and
            // keep's entry is untouched.
            Assert.Equal(3, ObjectCount());
            Assert.Equal(OK, _handler.GetAllAssociatedCardContentEntries(W, TD, _session, out List<IP11CardContentEntry> left));
            Assert.Equal("keep", Encoding.ASCII.GetString(Assert.Single(left).associationID));

            Assert.Equal(OK, _handler.DeleteAllAssociatedCardContentEntries(W, TD, _session));
            Assert.Equal(0, ObjectCount());
            // With no objects left, listing entries gives CKR_ARGUMENTS_BAD_DATA rather than OK
            // with an empty list.
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD_DATA, _handler.GetAllAssociatedCardContentEntries(W, TD, _session, out left));
        }

        [Fact]
        public void VerifyAndChangeUserPin()
        {
            Open();
            int retries = 0;
            // retries is passed by ref alongside the PIN; its value is not checked here.
            Assert.Equal(OK, _handler.VerifyPin(W, TD, ref _session, CK_USER_TYPE.CKU_USER, SoftHsmToken.UserPin, ref retries));
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, _handler.VerifyPin(W, TD, ref _session, CK_USER_TYPE.CKU_USER, "0000", ref retries));

            // The session is still logged in as user after a wrong PIN.
            CK_SESSION_INFO info = new CK_SESSION_INFO();
            Assert.Equal(OK, W.C_GetSessionInfo(_session, ref info));
            Assert.Equal(CK_STATE.CKS_RW_USER_FUNCTIONS, info.state);

            // A wrong old PIN refuses the change. Once it is changed, the new PIN verifies and the
            // old one does not.
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, _handler.ChangeUserPin(W, TD, _session, "0000", "4321"));
            Assert.Equal(OK, _handler.ChangeUserPin(W, TD, _session, SoftHsmToken.UserPin, "4321"));
            Assert.Equal(OK, _handler.VerifyPin(W, TD, ref _session, CK_USER_TYPE.CKU_USER, "4321", ref retries));
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, _handler.VerifyPin(W, TD, ref _session, CK_USER_TYPE.CKU_USER, SoftHsmToken.UserPin, ref retries));
        }

        [Fact]
        public void ChangeAdminPinAndUnblockUserPin()
        {
            Open(CK_USER_TYPE.CKU_SO);
            // Worked sequence: the SO PIN goes from SoftHsmToken.SoPin to 8765 and later to 5555,
            // and the user PIN is set to 1111 by the unblock.
            Assert.Equal(OK, _handler.ChangeAdminPin(W, TD, _session, SoftHsmToken.SoPin, "8765"));
            // The old SO PIN is now wrong, so a second change with it is refused.
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, _handler.ChangeAdminPin(W, TD, _session, SoftHsmToken.SoPin, "9999"));
            Assert.Equal(OK, _handler.UnblockUserPin(W, TD, _session, "8765", "1111"));

            // In a public session the hooks log in as SO themselves, with the admin PIN.
            Assert.Equal(OK, W.C_Logout(_session));
            // The first PIN argument is used as the SO PIN for the hook's own login, so the
            // replaced SO PIN is refused.
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, _handler.UnblockUserPin(W, TD, _session, SoftHsmToken.SoPin, "2222"));
            Assert.Equal(OK, _handler.ChangeAdminPin(W, TD, _session, "8765", "5555"));

            int retries = 0;
            // The user PIN set by the unblock logs in on the now public session.
            Assert.Equal(OK, _handler.VerifyPin(W, TD, ref _session, CK_USER_TYPE.CKU_USER, "1111", ref retries));
            // The user PIN cannot be changed in an SO session (C_SetPIN would change the SO PIN).
            Assert.Equal(OK, W.C_Logout(_session));
            Assert.Equal(OK, _handler.VerifyPin(W, TD, ref _session, CK_USER_TYPE.CKU_SO, "5555", ref retries));
            // The session is logged in as SO, so changing the user PIN is refused as
            // CKR_ARGUMENTS_BAD.
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, _handler.ChangeUserPin(W, TD, _session, "5555", "3333"));
        }

        [Fact]
        public void SerialNumberAppletAndSession()
        {
            Open();
            Assert.Equal(OK, _handler.GetSerialNumber(W, TD, _session, out string serial));
            Assert.False(string.IsNullOrWhiteSpace(serial));
            // Trim is needed because the PKCS#11 token info serial field is padded with spaces.
            Assert.Equal(TD.tokenInfo.serialNumber.Trim(), serial);

            Assert.Equal(OK, _handler.GetActiveApplet(W, TD, out IAppletInfo applet));
            // The active applet is the same instance as the card info's first applet.
            Assert.Same(TD.cardInfo.Applets[0], applet);
            Assert.Equal(OK, _handler.SetActiveApplet(W, TD, applet));
            // An applet that is not the card's own is refused as CKR_ARGUMENTS_BAD.
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, _handler.SetActiveApplet(W, TD, new SCardAppletInfo { Name = "other applet" }));

            uint session = _session;
            Assert.Equal(OK, _handler.UpdateCryptokiSession(W, TD, ref _session));
            // The update keeps the same session handle, and CreateEntry then shows the session
            // still works.
            Assert.Equal(session, _session);
            CreateEntry("after-update");
        }

        [Fact]
        public void UninitializedOrProcessorlessHandlerRefusesEachCall()
        {
            // A bare wrapper, empty token details and session 1 are enough here, because every
            // call is expected to return CKR_INITIALIZATION_FAILED before it uses them.
            PKCS11Wrapper w = new PKCS11Wrapper();
            P11TokenDetails td = new P11TokenDetails();
            uint s = 1;
            int retries = 0;
            byte[] id = Bytes("id");
            // Each lambda calls one handler job. ImportCertificateAndAssociateWithContentEntry
            // appears twice, once for the byte certificate overload and once for the string
            // overload.
            List<Func<P11CSPKeyContainerHandler, PKCS11ReturnCode>> calls = new()
            {
                h => h.GetActiveApplet(w, td, out _),
                h => h.SetActiveApplet(w, td, null),
                h => h.GetSerialNumber(w, td, s, out _),
                h => h.ChangeUserPin(w, td, s, "1", "2"),
                h => h.ChangeAdminPin(w, td, s, "1", "2"),
                h => h.UnblockUserPin(w, td, s, "1", "2"),
                h => h.VerifyPin(w, td, ref s, CK_USER_TYPE.CKU_USER, "1", ref retries),
                h => h.UpdateCryptokiSession(w, td, ref s),
                h => h.GetFirstAssociatedCardContentEntry(w, td, s, out _),
                h => h.GetAllAssociatedCardContentEntries(w, td, s, out _),
                h => h.GetFirstAssociatedCardContentEntryByAssociationID(w, td, s, id, false, out _),
                h => h.GetAllAssociatedCardContentEntriesByassociationID(w, td, s, id, false, out _),
                h => h.EnumerateAssociatedCardContentEntriesHaltIfMatchFound(w, td, s, id, P11CONTENTSRCH.FILTER_CONTENT, out _),
                h => h.CreateAssociatedKeyPairAndCSR(w, td, ref s, id, KeyDetails(), "CN=x", CsrDetails(), out _),
                h => h.ImportCertificateAndAssociateWithContentEntry(w, td, s, id, new byte[] { 0x30 }),
                h => h.ImportCertificateAndAssociateWithContentEntry(w, td, s, id, "MA=="),
                h => h.DeleteAllAssociatedCardContentEntries(w, td, s),
                h => h.DeleteAssociatedCardContentByAssociationID(w, td, s, id, false),
            };

            P11CSPKeyContainerHandler withoutProcessor = new P11CSPKeyContainerHandler();
            // Initialize itself accepts a null processor and returns OK. The refusal comes from
            // the later calls.
            Assert.Equal(OK, withoutProcessor.Initialize(null));
            // One handler was never initialized and the other has no processor; both must refuse
            // every listed call.
            foreach (P11CSPKeyContainerHandler handler in new[] { new P11CSPKeyContainerHandler(), withoutProcessor })
                Assert.All(calls, call => Assert.Equal(PKCS11ReturnCode.CKR_INITIALIZATION_FAILED, call(handler)));
        }

        [Fact]
        public void CspLookups_GiveTheRegistrysProcessor()
        {
            // The registry's processor is the Tag of the single CSP_PROCESSOR entry in its first
            // association; Single throws if there is none or more than one.
            object registryProcessor = SmartCardConfigXMLUtils.smartCardRegistry.Associations[0].DLLEntries
                .Single(e => e.ProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.CSP_PROCESSOR).Tag;
            Assert.IsType<P11TokenCSPKeyContainerProcessor>(registryProcessor);

            // The three lookups find the card by first reader, by the token's ATR given in hex,
            // and by reader name.
            Func<P11SupportedCard>[] lookups =
            {
                () => { Assert.Equal(OK, PKCS11Utilities.getP11SupportedCardForFirstDetectedReader(null, out P11SupportedCard c, PKCS11Utilities.OnGetP11CSPProviderForDetectedSmartCard)); return c; },
                () => { Assert.Equal(OK, PKCS11Utilities.getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(Convert.FromHexString(SoftHsmToken.CardATR), null, out P11SupportedCard c, PKCS11Utilities.OnGetP11CSPProviderForDetectedSmartCard)); return c; },
                () => { Assert.Equal(OK, PKCS11Utilities.getP11SupportedCardForSmartCardInNamedReader(_token.ReaderName, null, out P11SupportedCard c, PKCS11Utilities.OnGetP11CSPProviderForDetectedSmartCard)); return c; },
            };
            foreach (Func<P11SupportedCard> lookup in lookups)
            {
                P11SupportedCard card = lookup();
                // The card and its token details must hold the very instance the registry built,
                // and that processor must use the card's own wrapper.
                Assert.Same(registryProcessor, card.cardContentProcessor);
                Assert.Same(registryProcessor, card.slotDetails.tokenDetails.cardContentProcessor);
                Assert.Same(card.wrapper, card.cardContentProcessor.PKCS11WrapperInstance);
                // Each lookup's library use is ended with C_Finalize before the next lookup runs.
                // This fact never calls Open, so Dispose has nothing to clean up.
                Assert.Equal(OK, card.wrapper.C_Finalize(IntPtr.Zero));
            }
        }
    }
}
