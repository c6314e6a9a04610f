/*
 * Links a supported smart card to its configuration, its PKCS#11 wrapper, its content processor,
 * its slot details and its flags. clear drops all of these references.
 */
using System;

using HSPKCS11Wrapper;

using SmartCardInfo;
using HSCryptoAPI;
using HSWinSCard;

namespace HSPKCS11Utils
{
    public class P11SupportedCard {
        public SmartCardConfigContainer smartCardConfig;
        public PKCS11Wrapper wrapper;
        public IP11CardContentProcessor cardContentProcessor;
        public P11SlotDetails slotDetails;
        public P11CommonContentFlags flags;

        public void clear()
        {
            flags = P11CommonContentFlags.NONE;
            smartCardConfig = null;
            slotDetails = null;
            wrapper = null;
            cardContentProcessor = null;
        }
        /// <summary>
        /// Prefers CardReaderName when the config tag is exactly an SCardReaderAttribs. If that
        /// name is blank, the trimmed slot description is used instead. If both are blank, the
        /// result is an empty string.
        /// </summary>
        public string readerName {
            get {
                string rv = string.Empty;

                if (smartCardConfig?.tag?.GetType() == typeof(SCardReaderAttribs)) {
                    rv = (smartCardConfig.tag as SCardReaderAttribs).CardReaderName;
                }

                if (string.IsNullOrWhiteSpace(rv) && !string.IsNullOrWhiteSpace(slotDetails.slotInfo.slotDescription)) {
                    rv = slotDetails.slotInfo.slotDescription.Trim();
                }

                return rv;
            }
        }
    }
}
