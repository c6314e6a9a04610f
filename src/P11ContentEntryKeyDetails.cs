/*
 * Describes a key pair to generate: its size, its type, its PKCS#11 key type and its generation
 * mechanism. The key type and the mechanism start as NA values, with no mechanism parameter, until
 * they are set.
 */
using HSPKCS11Wrapper;

namespace HSPKCS11Utils{
    public class P11ContentEntryKeyDetails {

        public P11KeyPairSize keyPairSize;
        public P11KeyPairType keyPairType;
        public CK_KEY_TYPE P11KeyType = CK_KEY_TYPE.NA_KEY;

        public CK_MECHANISM KeyPairGenerationMechanism = new CK_MECHANISM() {
                                                                                mechanism = CK_MECHANISM_TYPE.NA_MECHANISM,
                                                                                pParameter = System.IntPtr.Zero,
                                                                                ulParameterLen = 0
                                                                            };
    }
}
