// The host's part of one card session: find the card, log in, create a key container with its CSR, list
// the card's content entries, log out. All the card work is the library's own.
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSSmartCardRegistryXML;
using HSUtils;

// The first command-line argument, when given, is the PIN used for the user login below.
string pin = args.Length > 0 ? args[0] : "1234";

if (SmartCardConfigXMLUtils.LoadSmartCardRegistry() != CommonReturnCode.OK)
    return Fail("Loading the smart card registry failed", PKCS11ReturnCode.OPERATION_NOT_INITIALIZED);

PKCS11ReturnCode ckr = PKCS11Utilities.getP11SupportedCardForFirstDetectedReader(null, out P11SupportedCard card, PKCS11Utilities.OnGetP11CSPProviderForDetectedSmartCard);
if (ckr != PKCS11ReturnCode.OK)
    return Fail("No reader holds a supported card", ckr);
Console.Error.WriteLine("Card found in reader '" + card.readerName + "'");

var handler = new P11CSPKeyContainerHandler();
ckr = handler.Initialize(card.cardContentProcessor);
if (ckr != PKCS11ReturnCode.OK)
    return Fail("The content handler did not initialize", ckr);

// These flags ask ExecuteP11Action to initialize the module, open a session and log in as the user
// before it runs the callback. The FinalizeP11ActionRequestResponse call further down undoes the
// same three steps in reverse.
var options = new P11ActionRequestResponse
{
    flags = P11ActionFlags.INITIALIZE | P11ActionFlags.CREATE_SESSION | P11ActionFlags.LOG_IN,
    pinType = CK_USER_TYPE.CKU_USER,
    pin = pin,
    supportedCard = card
};

ckr = PKCS11Utilities.ExecuteP11Action(options, null, (P11ActionRequestResponse o, P11SupportedCard sc, ref uint session, object a) =>
{
    var keyDetails = new P11ContentEntryKeyDetails { keyPairSize = P11KeyPairSize.KeySize2048Bit, keyPairType = P11KeyPairType.SIGNATURE, P11KeyType = CK_KEY_TYPE.CKK_RSA };
    var csrDetails = new P11CSRDetails { signatureAlgorithmOID = "1.2.840.113549.1.1.11" };
    csrDetails.signingMechanism.mechanism = CK_MECHANISM_TYPE.CKM_SHA256_RSA_PKCS;

    // session is passed by ref, so the listing call below uses whatever handle this call leaves in
    // it. The container name ends in the current UTC tick count, so runs at different moments ask
    // for different names.
    PKCS11ReturnCode res = handler.CreateAssociatedKeyPairAndCSR(sc.wrapper, sc.slotDetails.tokenDetails, ref session, "example-container-" + DateTime.UtcNow.Ticks,
                                                                 keyDetails, "CN=Example User, O=Example Org, C=GB", csrDetails, out string csr);
    if (res != PKCS11ReturnCode.OK)
        return res;
    Console.WriteLine(csr);

    res = handler.GetAllAssociatedCardContentEntries(sc.wrapper, sc.slotDetails.tokenDetails, session, out List<IP11CardContentEntry> entries);
    // A null list from the listing is treated as empty, so nothing is dumped.
    foreach (IP11CardContentEntry entry in entries ?? new List<IP11CardContentEntry>())
        entry.dumpCardContentEntry();
    // The listing's code becomes the callback's result, so a failed listing fails the run even
    // after the CSR has been printed.
    return res;
});

// This runs whether or not the action succeeded, so a failure inside the callback still logs out,
// destroys the session and finalizes the module.
PKCS11Utilities.FinalizeP11ActionRequestResponse(options, P11ActionFlags.LOG_OUT | P11ActionFlags.DESTROY_SESSION | P11ActionFlags.FINALIZE);
return ckr == PKCS11ReturnCode.OK ? 0 : Fail("The card session failed", ckr);

// Writes the message and the code to standard error and gives exit status 1; only the CSR goes to
// standard output.
static int Fail(string what, PKCS11ReturnCode code)
{
    Console.Error.WriteLine(what + ": " + code);
    return 1;
}
