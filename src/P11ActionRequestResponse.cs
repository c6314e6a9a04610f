/*
 * Carries the input of one PKCS#11 action: a session handle, two flag sets, a PIN with its user
 * type, initialization arguments and the target card. The constructor calls clear, so every new
 * instance starts from reset values.
 */
using HSPKCS11Wrapper;

namespace HSPKCS11Utils
{
    public class P11ActionRequestResponse {
        public uint session;
        public P11ActionFlags flags;
        public P11ActionFlags flagsProcessed;
        public CK_USER_TYPE pinType;
        public CK_C_INITIALIZE_ARGS initArgs;
        public string pin;
        public P11SupportedCard supportedCard;
        public P11ActionRequestResponse() {
            clear();
        }
        public void clear() {
            session = 0;
            flags = P11ActionFlags.NONE;
            flagsProcessed = P11ActionFlags.NONE;
            pinType = CK_USER_TYPE.UNAVAILABLE_INFORMATION;
            initArgs = null;
            pin = string.Empty;
            supportedCard = null;
        }
    }
}
