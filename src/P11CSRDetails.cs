/*
 * Holds the settings for a certificate signing request: the signing mechanism, the signature
 * algorithm OID and the output format, which starts as FORMATTED.
 */
using HSPKCS11Wrapper;

namespace HSPKCS11Utils {

    public class P11CSRDetails {
        public CK_MECHANISM signingMechanism;
        public string signatureAlgorithmOID;
        public P11CSRFormat CSRFormat;
        public P11CSRDetails() {
            signingMechanism.clear();
            signatureAlgorithmOID = string.Empty;
            CSRFormat = P11CSRFormat.FORMATTED;
        }
    }
}
