/*
 * Holds per-token state: token info, parent slot, card info, DLL entry, wrapper, content
 * processor, PIN and PIN user type. clear resets the PIN, user type, slot, card info, DLL entry
 * and token info, and leaves the wrapper, processor and flags as they are.
 */
namespace HSPKCS11Utils {
    using HSPKCS11Wrapper;
    using SmartCardInfo;

    public class P11TokenDetails {
        public CK_TOKEN_INFO tokenInfo;
        public P11SlotDetails parentSlot;
        public SCardInfo cardInfo;
        public SmartCardDLLEntry dllEntry;
        public PKCS11Wrapper wrapper;
        public IP11CardContentProcessor cardContentProcessor;

        public string pin;
        public CK_USER_TYPE pinType;
        public P11CommonContentFlags flags;

        public void clear() {
            pin = string.Empty;
            pinType = CK_USER_TYPE.UNAVAILABLE_INFORMATION;
            parentSlot = null;
            cardInfo = null;
            dllEntry = null;
            tokenInfo.clear();
        }
    }
}
