/*
 * Tests the PKCS11Utilities and WinSCardUtils card lookups against a SoftHSM token, whose reader
 * and ATR come from the HSWINSCARD_READERS variable. Each test instance gets its own "CARDLOOKUP"
 * token and shares the static SmartCardConfigXMLUtils.smartCardRegistry, loading it only if
 * nothing has yet. Lookups run without setting the variable first, so the token's reader is
 * expected to be listed with its card already. Tests that swap the registry save the old one and
 * put it back in finally. Every wrapper a lookup returns is recorded, so Dispose can finalize any
 * left initialized after a failed assertion.
 */
using HSPKCS11Wrapper;
using HSSmartCardRegistryXML;
using HSUtils;
using HSWinSCard;
using HSWinSCardUtils;
using SmartCardAccessProviders;
using SmartCardInfo;

namespace HSPKCS11Utils.Tests
{
    /// <summary>
    /// Issue 5, "Find the card": a fresh SoftHSM token in the reader stand-in, found through the
    /// registry by reader, ATR, series and manufacturer.
    /// </summary>
    public class CardLookupTests : IDisposable
    {
        /// <summary>
        /// Decoded once from the same hex the reader settings below use, so ATR lookups compare
        /// against exactly the bytes the reader reports.
        /// </summary>
        private static readonly byte[] CardATR = Convert.FromHexString(SoftHsmToken.CardATR);

        /// <summary>
        /// Built per test instance, so each test sees a fresh token labelled "CARDLOOKUP", which
        /// AssertIsToken checks.
        /// </summary>
        private readonly SoftHsmToken _token = new SoftHsmToken("CARDLOOKUP");
        /// <summary>
        /// Filled by AssertIsToken and InitializedWrapper; drained only in Dispose.
        /// </summary>
        private readonly List<PKCS11Wrapper> _wrappers = new List<PKCS11Wrapper>();

        public CardLookupTests()
        {
            // The registry is a static shared by all tests, so it is loaded only when still null,
            // never replacing one already in place.
            if (SmartCardConfigXMLUtils.smartCardRegistry == null)
                Assert.Equal(CommonReturnCode.OK, SmartCardConfigXMLUtils.LoadSmartCardRegistry());
        }

        public void Dispose()
        {
            // Finalizes only wrappers still reporting isInitialized, so a test that stops early on
            // an assertion does not leave the module initialized for the next test.
            foreach (PKCS11Wrapper wrapper in _wrappers)
                if (wrapper.isInitialized)
                    wrapper.C_Finalize(IntPtr.Zero);
        }

        /// <summary>The found card is the token: wrapper, slot, token, card info and reader name.</summary>
        private P11SupportedCard AssertIsToken(PKCS11ReturnCode rc, P11SupportedCard card, SCardInterfaceProviderType providerType = SCardInterfaceProviderType.PKCS11_WRAPPER)
        {
            // Checked first: on failure the card may be null, and the dereferences below would
            // throw instead of reporting the return code.
            Assert.Equal(PKCS11ReturnCode.OK, rc);
            // Recorded straight after success, before any later assertion can fail, so Dispose can
            // still finalize this wrapper.
            _wrappers.Add(card.wrapper);
            Assert.True(card.wrapper.isInitialized);
            Assert.Equal(_token.SlotId, card.slotDetails.slotID);
            Assert.Equal("CARDLOOKUP", card.slotDetails.tokenDetails.tokenInfo.label.Trim());
            // The token details must point back to the very slot object that holds them, not to a
            // copy.
            Assert.Same(card.slotDetails, card.slotDetails.tokenDetails.parentSlot);
            Assert.Equal("SoftHSM2 Token", card.slotDetails.tokenDetails.cardInfo.Name);
            // Defaults to PKCS11_WRAPPER; the CSP lookup passes CSP_PROCESSOR, the provider type
            // of the registry entry it chose.
            Assert.Equal(providerType, card.slotDetails.tokenDetails.dllEntry.ProviderType);
            Assert.Equal(_token.ReaderName, card.readerName);
            // The config's tag carries the SCardReaderAttribs for the reader the card was found
            // in, so both reader names must agree.
            Assert.Equal(_token.ReaderName, (card.smartCardConfig.tag as SCardReaderAttribs).CardReaderName);
            // Returned so a caller can chain a further check or FinalizeCard onto the same card.
            return card;
        }

        /// <summary>
        /// Each test finalizes a found card before the next lookup, so every lookup starts from a
        /// finalized module.
        /// </summary>
        private void FinalizeCard(P11SupportedCard card) => Assert.Equal(PKCS11ReturnCode.OK, card.wrapper.C_Finalize(IntPtr.Zero));

        private PKCS11Wrapper InitializedWrapper()
        {
            PKCS11Wrapper wrapper = new PKCS11Wrapper();
            // Loads the same module as the token; C_Initialize with null passes no initialization
            // arguments.
            Assert.Equal(PKCS11ReturnCode.OK, wrapper.initPKCS11Library(SoftHsmToken.Module));
            Assert.Equal(PKCS11ReturnCode.OK, wrapper.C_Initialize(null));
            _wrappers.Add(wrapper);
            return wrapper;
        }

        [Fact]
        public void FirstReader_FindsTheToken()
        {
            // With the plain library callback no content processor is attached, hence the null
            // check.
            PKCS11ReturnCode rc = PKCS11Utilities.getP11SupportedCardForFirstDetectedReader(null, out P11SupportedCard card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard);
            Assert.Null(AssertIsToken(rc, card).cardContentProcessor);
            FinalizeCard(card);

            rc = PKCS11Utilities.getP11SupportedCardForFirstReaderWithMatchingSmartCardPresent(null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard);
            AssertIsToken(rc, card);
            FinalizeCard(card);

            // The CSP entry hands out the registry's content processor with its own wrapper.
            rc = PKCS11Utilities.getP11SupportedCardForFirstReaderWithMatchingSmartCardPresent(null, out card, PKCS11Utilities.OnGetP11CSPProviderForDetectedSmartCard);
            // The CSP callback picks the registry's CSP_PROCESSOR entry, and the card carries that
            // processor together with the wrapper it uses.
            AssertIsToken(rc, card, SCardInterfaceProviderType.CSP_PROCESSOR);
            Assert.Same(card.wrapper, card.cardContentProcessor.PKCS11WrapperInstance);
            Assert.True(card.flags.HasFlag(P11CommonContentFlags.CSP_PROCESSOR));
            FinalizeCard(card);
        }

        [Fact]
        public void FirstReader_NoCardOrUnknownCard_TokenNotRecognized()
        {
            // An entry with nothing after "=" is a reader with no card; the first-reader lookup
            // reports that as TOKEN_NOT_RECOGNIZED.
            SoftHsmToken.SetEnv("HSWINSCARD_READERS", _token.ReaderName + "=");
            Assert.Equal(PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED, PKCS11Utilities.getP11SupportedCardForFirstDetectedReader(null, out P11SupportedCard card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));

            // A card whose ATR matches no registry entry is reported the same way, and the out
            // card is left null.
            SoftHsmToken.SetEnv("HSWINSCARD_READERS", _token.ReaderName + "=3B0100");
            Assert.Equal(PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED, PKCS11Utilities.getP11SupportedCardForFirstReaderWithMatchingSmartCardPresent(null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));
            Assert.Null(card);
        }

        [Fact]
        public void ByATR_FindsTheToken_UnknownATRNotRecognized()
        {
            PKCS11ReturnCode rc = PKCS11Utilities.getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(CardATR, null, out P11SupportedCard card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard);
            FinalizeCard(AssertIsToken(rc, card));

            // Looking up by an ATR the registry lacks fails as TOKEN_NOT_RECOGNIZED.
            Assert.Equal(PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED, PKCS11Utilities.getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(new byte[] { 0x3B, 0x01, 0x00 }, null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));
            // Without a callback the lookup rejects its arguments even when the ATR is the
            // token's.
            Assert.Equal(PKCS11ReturnCode.ARGUMENTS_BAD, PKCS11Utilities.getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(CardATR, null, out card, null));
        }

        [Fact]
        public void BySeriesAndManufacturer_FindTheToken()
        {
            // The series number and the series name both select the token's registry entry.
            PKCS11ReturnCode rc = PKCS11Utilities.getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent(2u, null, out P11SupportedCard card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard);
            FinalizeCard(AssertIsToken(rc, card));

            rc = PKCS11Utilities.getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent("SoftHSM2", null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard);
            FinalizeCard(AssertIsToken(rc, card));

            // The manufacturer is compared ignoring case.
            rc = PKCS11Utilities.getP11SupportedCardByManufacturerForFirstReaderWithMatchingSmartCardPresent("softhsm PROJECT", null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard);
            FinalizeCard(AssertIsToken(rc, card));

            // A series the registry does not list fails the registry lookup.
            Assert.Equal(PKCS11ReturnCode.GENERAL_ERROR, PKCS11Utilities.getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent(99u, null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));

            // A registered card that no reader holds.
            SoftHsmToken.SetEnv("HSWINSCARD_READERS", _token.ReaderName + "=");
            // Unlike the first-reader lookups, a known card that no reader holds gives
            // TOKEN_NOT_PRESENT.
            Assert.Equal(PKCS11ReturnCode.TOKEN_NOT_PRESENT, PKCS11Utilities.getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent("SoftHSM2", null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));
        }

        /// <summary>Issue 10: a second card of the same series and maker, in no reader, after the token's.</summary>
        [Fact]
        public void BySeriesAndManufacturer_TwoRegisteredCards_FindTheTokenFirst()
        {
            // The shipped registry is copied into the token's folder with a second card appended
            // before the closing tag.
            string shipped = Path.Combine(AppContext.BaseDirectory, "SmartCardRegistry.xml");
            string registryPath = Path.Combine(_token.Folder, "SmartCardRegistry.xml");
            File.WriteAllText(registryPath, File.ReadAllText(shipped).Replace("</SmartCardRegistry>",
                "  <SmartCard Name=\"Second Card\" Manufacturer=\"SoftHSM project\" Series=\"2\" SeriesName=\"SoftHSM2\">\n" +
                "    <Interface ATR=\"3B07536F667448534E\" />\n" +
                "    <DLLEntry ProviderType=\"PKCS11_WRAPPER\" Path=\"" + SoftHsmToken.Module + "\" />\n" +
                "  </SmartCard>\n</SmartCardRegistry>"));

            // Kept so the finally block can restore the shared static for the other tests.
            SmartCardRegistry registry = SmartCardConfigXMLUtils.smartCardRegistry;
            try
            {
                // Loading from a path replaces the static registry with the two-card copy.
                Assert.Equal(CommonReturnCode.OK, SmartCardConfigXMLUtils.LoadSmartCardRegistry(registryPath));
                OnRequiredSmartCardDetectedDelegate onDetected = PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard;

                // All three lookups must still return the token, though the second entry matches
                // its series, series name and maker too.
                PKCS11ReturnCode rc = PKCS11Utilities.getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent(2u, null, out P11SupportedCard card, onDetected);
                FinalizeCard(AssertIsToken(rc, card));
                rc = PKCS11Utilities.getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent("SoftHSM2", null, out card, onDetected);
                FinalizeCard(AssertIsToken(rc, card));
                rc = PKCS11Utilities.getP11SupportedCardByManufacturerForFirstReaderWithMatchingSmartCardPresent("SoftHSM project", null, out card, onDetected);
                FinalizeCard(AssertIsToken(rc, card));
            }
            finally
            {
                // Restored even when an assertion above fails.
                SmartCardConfigXMLUtils.smartCardRegistry = registry;
            }
        }

        [Fact]
        public void NamedReader_FindsTheToken_UnknownReaderNotPresent()
        {
            PKCS11ReturnCode rc = PKCS11Utilities.getP11SupportedCardForSmartCardInNamedReader(_token.ReaderName, null, out P11SupportedCard card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard);
            FinalizeCard(AssertIsToken(rc, card));

            // A reader name not in the setting gives NO_SMARTCARD_READER_PRESENT.
            Assert.Equal(PKCS11ReturnCode.NO_SMARTCARD_READER_PRESENT, PKCS11Utilities.getP11SupportedCardForSmartCardInNamedReader("No Such Reader", null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));
            // An empty reader name is rejected as bad arguments before any reader is read.
            Assert.Equal(PKCS11ReturnCode.ARGUMENTS_BAD, PKCS11Utilities.getP11SupportedCardForSmartCardInNamedReader("", null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));

            SoftHsmToken.SetEnv("HSWINSCARD_READERS", _token.ReaderName + "=");
            // An empty named reader is TOKEN_NOT_RECOGNIZED, as with the first-reader lookup.
            Assert.Equal(PKCS11ReturnCode.TOKEN_NOT_RECOGNIZED, PKCS11Utilities.getP11SupportedCardForSmartCardInNamedReader(_token.ReaderName, null, out card, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));
        }

        [Fact]
        public void SlotDetailsByReaderName_FindsTheTokenSlot()
        {
            // The config comes from the reader, while the wrapper is set up on its own; the slot
            // lookup must use the wrapper it is given.
            Assert.Equal(SCardFunctionReturnCodes.OK, WinSCardUtils.GetSmartCardConfigContainerFromSmartCardReaderWithSupportedSmartCard(_token.ReaderName, out SmartCardConfigContainer config, PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard));
            PKCS11Wrapper wrapper = InitializedWrapper();

            PKCS11ReturnCode rc = PKCS11Utilities.GetP11SlotDetailsForTokenByCardReaderName(_token.ReaderName, wrapper, config, out P11SupportedCard card);
            AssertIsToken(rc, card);
            Assert.Same(wrapper, card.wrapper);

            Assert.Equal(PKCS11ReturnCode.NO_SMARTCARD_READER_PRESENT, PKCS11Utilities.GetP11SlotDetailsForTokenByCardReaderName("No Such Reader", wrapper, config, out card));
            // A null config is rejected as bad arguments.
            Assert.Equal(PKCS11ReturnCode.ARGUMENTS_BAD, PKCS11Utilities.GetP11SlotDetailsForTokenByCardReaderName(_token.ReaderName, wrapper, null, out card));
        }

        [Fact]
        public void FirstAndAllReadersWithSupportedCard()
        {
            PKCS11Wrapper wrapper = InitializedWrapper();

            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.getFirstCardReaderWithSupportedCardPresent(wrapper, out P11SlotDetails slot));
            Assert.Equal(_token.SlotId, slot.slotID);
            Assert.Equal("SoftHSM2 Token", slot.tokenDetails.cardInfo.Name);
            // Reached through the wrapper's slots, the token's details name CL_PKCS11_SCARD as
            // provider; the reader-driven lookup below reports PKCS11_WRAPPER for the same card.
            Assert.Equal(SCardInterfaceProviderType.CL_PKCS11_SCARD, slot.tokenDetails.dllEntry.ProviderType);

            // Every slot is a reader: SoftHSM's free slot holds a blank token of the same kind.
            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.getAllCardReaders(wrapper, out List<P11SlotDetails> readers));
            // Lists every slot description as a reader with the token's ATR, so each slot reads as
            // holding a supported card.
            SoftHsmToken.SetEnv("HSWINSCARD_READERS", string.Join("|", readers.Select(r => r.slotInfo.slotDescription.Trim() + "=" + SoftHsmToken.CardATR)));

            Assert.Equal(PKCS11ReturnCode.OK, PKCS11Utilities.getAllCardReadersWithSupportedCardPresent(wrapper, out List<P11SlotDetails> slots));
            // One supported entry per reader confirms that no slot was skipped.
            Assert.Equal(readers.Count, slots.Count);
            // Exactly one of them is the slot the token was created in.
            P11SlotDetails tokenSlot = Assert.Single(slots, s => s.slotID == _token.SlotId);
            Assert.Equal(SCardInterfaceProviderType.PKCS11_WRAPPER, tokenSlot.tokenDetails.dllEntry.ProviderType);

            // A reader whose card cannot be read aborts the whole list.
            SoftHsmToken.SetEnv("HSWINSCARD_READERS", _token.ReaderName + "=" + SoftHsmToken.CardATR);
            // Now only the token's reader is listed, so the other slots' readers cannot be read
            // and the whole call fails with DEVICE_ERROR.
            Assert.Equal(PKCS11ReturnCode.DEVICE_ERROR, PKCS11Utilities.getAllCardReadersWithSupportedCardPresent(wrapper, out slots));
            Assert.Null(slots);
        }

        [Fact]
        public void WrapperFromConfigAndBuildSupportedCard()
        {
            // With the CSP callback the active processor's Tag holds the content processor that
            // BuildP11SupportedCard later hands on.
            Assert.Equal(SCardFunctionReturnCodes.OK, WinSCardUtils.GetSmartCardConfigContainerForReaderWithSpeificSmartCardATR(_token.ReaderName, CardATR, out SmartCardConfigContainer config, PKCS11Utilities.OnGetP11CSPProviderForDetectedSmartCard));
            Assert.Equal(CommonReturnCode.OK, PKCS11Utilities.GetP11WrapperFromSmartCardConfigContainer(config, out PKCS11Wrapper wrapper));

            // Empty slot and token infos are enough, as the checks here cover only the processor
            // and reader name.
            Assert.Equal(CommonReturnCode.OK, PKCS11Utilities.BuildP11SupportedCard(_token.SlotId, wrapper, new CK_SLOT_INFO(), new CK_TOKEN_INFO(), config, out P11SupportedCard card));
            Assert.Same(config.activeSmartCardProcessor.Tag, card.cardContentProcessor);
            Assert.Same(card.cardContentProcessor, card.slotDetails.tokenDetails.cardContentProcessor);
            Assert.Equal(_token.ReaderName, card.readerName);

            // Both a null config and one with no card info or processor are bad arguments, and
            // wrapper is left null.
            Assert.Equal(CommonReturnCode.ARGUMENTS_BAD, PKCS11Utilities.GetP11WrapperFromSmartCardConfigContainer(null, out wrapper));
            Assert.Equal(CommonReturnCode.ARGUMENTS_BAD, PKCS11Utilities.GetP11WrapperFromSmartCardConfigContainer(new SmartCardConfigContainer(), out wrapper));
            Assert.Null(wrapper);
            SmartCardConfigContainer noTag = new SmartCardConfigContainer { smartCardInfo = config.smartCardInfo, activeSmartCardProcessor = new SmartCardDLLEntry { ProviderType = SCardInterfaceProviderType.PKCS11_WRAPPER } };
            // A config whose processor has no Tag yields NO_DATA_AVAIL.
            Assert.Equal(CommonReturnCode.NO_DATA_AVAIL, PKCS11Utilities.GetP11WrapperFromSmartCardConfigContainer(noTag, out wrapper));
            // A null wrapper or a null config makes BuildP11SupportedCard fail with ARGUMENTS_BAD
            // and leave card null.
            Assert.Equal(CommonReturnCode.ARGUMENTS_BAD, PKCS11Utilities.BuildP11SupportedCard(_token.SlotId, null, new CK_SLOT_INFO(), new CK_TOKEN_INFO(), config, out card));
            Assert.Equal(CommonReturnCode.ARGUMENTS_BAD, PKCS11Utilities.BuildP11SupportedCard(_token.SlotId, new PKCS11Wrapper(), new CK_SLOT_INFO(), new CK_TOKEN_INFO(), null, out card));
            Assert.Null(card);
        }

        [Fact]
        public void RegistryNotLoaded_OperationNotInitialized()
        {
            // Saved and cleared after the wrapper is set up, so the wrapper setup itself runs with
            // a registry loaded.
            SmartCardRegistry registry = SmartCardConfigXMLUtils.smartCardRegistry;
            PKCS11Wrapper wrapper = InitializedWrapper();
            SmartCardConfigXMLUtils.smartCardRegistry = null;
            try
            {
                // Each registry-driven lookup must refuse with the same code while no registry is
                // loaded.
                const PKCS11ReturnCode expected = PKCS11ReturnCode.OPERATION_NOT_INITIALIZED;
                OnRequiredSmartCardDetectedDelegate onDetected = PKCS11Utilities.OnGetP11LibraryForDetectedSmartCard;

                Assert.Equal(expected, PKCS11Utilities.getP11SupportedCardForFirstDetectedReader(null, out P11SupportedCard card, onDetected));
                Assert.Equal(expected, PKCS11Utilities.getP11SupportedCardForFirstReaderWithMatchingSmartCardPresent(null, out card, onDetected));
                Assert.Equal(expected, PKCS11Utilities.getP11SupportedCardByATRForFirstReaderWithSmartCardPresent(CardATR, null, out card, onDetected));
                Assert.Equal(expected, PKCS11Utilities.getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent(2u, null, out card, onDetected));
                Assert.Equal(expected, PKCS11Utilities.getP11SupportedCardByCardSeriesForFirstReaderWithMatchingSmartCardPresent("SoftHSM2", null, out card, onDetected));
                Assert.Equal(expected, PKCS11Utilities.getP11SupportedCardByManufacturerForFirstReaderWithMatchingSmartCardPresent("SoftHSM project", null, out card, onDetected));
                Assert.Equal(expected, PKCS11Utilities.getP11SupportedCardForSmartCardInNamedReader(_token.ReaderName, null, out card, onDetected));
                Assert.Equal(expected, PKCS11Utilities.getFirstCardReaderWithSupportedCardPresent(wrapper, out P11SlotDetails slot));
                // This one has no registry check of its own: the null registry fails it all the same.
                Assert.Equal(PKCS11ReturnCode.EXCEPTION_OCCURRED, PKCS11Utilities.getAllCardReadersWithSupportedCardPresent(wrapper, out List<P11SlotDetails> slots));
                // On failure no partial list is returned.
                Assert.Null(slots);
            }
            finally
            {
                // Restores the shared registry even if an assertion above fails.
                SmartCardConfigXMLUtils.smartCardRegistry = registry;
            }
        }
    }
}
