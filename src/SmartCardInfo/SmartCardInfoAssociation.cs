using System;
using System.Collections.Generic;
using HSUtils;
using SmartCardAccessProviders;

namespace SmartCardInfo
{
    /// <summary>
    /// A registered card together with its library entries, in registry order.
    /// </summary>
    public class SmartCardInfoAssociation
    {
        public SCardInfo SmartCardInformation { get; set; }

        public List<SmartCardDLLEntry> DLLEntries { get; } = new List<SmartCardDLLEntry>();

        /// <summary>
        /// First entry whose provider type is one of the given bits; NOT_FOUND when none.
        /// </summary>
        public CommonReturnCode GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType providerType, out SmartCardDLLEntry outDLLEntry)
        {
            outDLLEntry = DLLEntries.Find(e => (e.ProviderType & providerType) != 0);

            return (outDLLEntry != null) ? CommonReturnCode.OK : CommonReturnCode.NOT_FOUND;
        }
    }
}
