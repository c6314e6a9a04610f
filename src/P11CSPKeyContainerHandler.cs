/*
 * Card content handler whose initialization does nothing and returns CKR_OK.
 */
using HSPKCS11Wrapper;

namespace HSPKCS11Utils {
    public class P11CSPKeyContainerHandler : P11CardContentHandlerCore {

        protected override PKCS11ReturnCode OnInitialize() {
            return PKCS11ReturnCode.CKR_OK;
        }
    }
}
