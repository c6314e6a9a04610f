using System;
using System.Collections.Generic;
using System.Linq;
using HSUtils;
using SmartCardInfo;
using SmartCardAccessProviders;

namespace HSSmartCardRegistryXML
{
    /// <summary>
    /// The loaded registry: each card with its library entries. Lookups return NOT_FOUND when
    /// nothing matches.
    /// </summary>
    public class SmartCardRegistry
    {
        public List<SmartCardInfoAssociation> Associations { get; } = new List<SmartCardInfoAssociation>();

        public SCardInfoRegistry SCardInfoReg { get; } = new SCardInfoRegistry();

        /// <summary>
        /// The card's first library entry of the given provider type(s).
        /// </summary>
        public CommonReturnCode GetSmartCardDLLEntryBySCardInfo(SCardInfo cardInfo, SCardInterfaceProviderType providerType, out SmartCardDLLEntry outDLLEntry)
        {
            outDLLEntry = null;

            if (cardInfo == null)
                return (CommonReturnCode.ARGUMENTS_BAD);

            SmartCardInfoAssociation assoc = Associations.Find(a => ReferenceEquals(a.SmartCardInformation, cardInfo) || a.SmartCardInformation.Name == cardInfo.Name);
            if (assoc == null)
                return (CommonReturnCode.NOT_FOUND);

            return (assoc.GetPreferredSmartCardDLLEntry(providerType, out outDLLEntry));
        }

        /// <summary>
        /// The card answering with this ATR and its first library entry of the given provider type(s).
        /// </summary>
        public CommonReturnCode GetSmartCardDLLEntryByATR(byte[] atr, SCardInterfaceProviderType providerType, out SCardInfo outCardInfo, out SmartCardDLLEntry outDLLEntry)
        {
            SmartCardInfoAssociation assoc = null;
            outCardInfo = null;
            outDLLEntry = null;

            CommonReturnCode cRes = GetSmartCardInfoAssociationByATR(atr, out assoc);
            if (cRes != CommonReturnCode.OK)
                return (cRes);

            cRes = assoc.GetPreferredSmartCardDLLEntry(providerType, out outDLLEntry);
            if (cRes == CommonReturnCode.OK)
                outCardInfo = assoc.SmartCardInformation;

            return (cRes);
        }

        /// <summary>
        /// The card (with its library entries) that has an interface answering with this ATR.
        /// </summary>
        public CommonReturnCode GetSmartCardInfoAssociationByATR(byte[] atr, out SmartCardInfoAssociation outAssociation)
        {
            outAssociation = null;

            if (atr == null || atr.Length == 0)
                return (CommonReturnCode.ARGUMENTS_BAD);

            outAssociation = Associations.Find(a => a.SmartCardInformation.CardInterfaces.Interfaces.Any(i => i.ATRArray.AsSpan().SequenceEqual(atr)));

            return (outAssociation != null) ? CommonReturnCode.OK : CommonReturnCode.NOT_FOUND;
        }
    }

    /// <summary>
    /// The registered cards, searched by series or manufacturer.
    /// </summary>
    public class SCardInfoRegistry
    {
        public List<SCardInfo> Cards { get; } = new List<SCardInfo>();

        public CommonReturnCode GetSmartCardInfoByCardSeries(uint series, out List<SCardInfo> outCards)
        {
            outCards = Cards.FindAll(c => c.CardSeries == series);

            return (outCards.Count > 0) ? CommonReturnCode.OK : CommonReturnCode.NOT_FOUND;
        }

        public CommonReturnCode GetSmartCardInfoByCardSeries(string series, out List<SCardInfo> outCards)
        {
            outCards = Cards.FindAll(c => c.CardSeriesName == series);

            return (outCards.Count > 0) ? CommonReturnCode.OK : CommonReturnCode.NOT_FOUND;
        }

        public CommonReturnCode GetSmartCardInfoByManufacturer(string manufacturer, bool ignoreCase, out List<SCardInfo> outCards)
        {
            outCards = Cards.FindAll(c => string.Compare(c.Manufacturer, manufacturer, ignoreCase) == 0);

            return (outCards.Count > 0) ? CommonReturnCode.OK : CommonReturnCode.NOT_FOUND;
        }
    }
}
