/*
 * Describes one PKCS#11 slot with its info, token details and flags. clear resets these in place
 * and keeps the existing token details object.
 */
using HSPKCS11Wrapper;

namespace HSPKCS11Utils {
    public class P11SlotDetails {
        public uint slotID;
        public CK_SLOT_INFO slotInfo;
        public P11TokenDetails tokenDetails = new P11TokenDetails();
        public P11CommonContentFlags flags;

        public void clear() {
            flags = P11CommonContentFlags.NONE;
            slotID = 0;
            slotInfo.clear();
            tokenDetails?.clear();
        }
    }
}
