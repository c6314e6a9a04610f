/*
 * Builds an in-memory smart card registry from an XML file and publishes it in the static
 * smartCardRegistry field. LoadSmartCardRegistry walks each SmartCard element, fills a card
 * description from its attributes, Interface and Applet children, and creates one library entry
 * per DLLEntry child. LoadDLLEntryTag is called for each entry and loads the entry's library right
 * away, so a library that fails to load aborts the whole registry load. All failures end in the
 * single catch block, which turns them into a return code and a log line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using NLog;
using HSUtils;
using HSPKCS11Wrapper;
using SmartCardInfo;
using SmartCardAccessProviders;

namespace HSSmartCardRegistryXML
{
    /// <summary>
    /// Loads the smart card registry (SmartCardRegistry.xml). smartCardRegistry stays null until
    /// a load succeeds.
    /// </summary>
    public static class SmartCardConfigXMLUtils
    {
        public const string DefaultRegistryFileName = "SmartCardRegistry.xml";

        public static SmartCardRegistry smartCardRegistry = null;

        /// <summary>
        /// Reads the registry (null path: the file beside this assembly), loads the library of
        /// each DLL entry into its Tag, and publishes it in smartCardRegistry. A failed load
        /// leaves smartCardRegistry as it was.
        /// </summary>
        public static CommonReturnCode LoadSmartCardRegistry(string registryPath = null)
        {
            CommonReturnCode retCode = CommonReturnCode.OK;
            // The registry is built in a local variable and assigned to the static field only at
            // the end, so a load that fails part-way never publishes half a registry.
            SmartCardRegistry registry = new SmartCardRegistry();

            try
            {
                if (registryPath == null)
                    registryPath = Path.Combine(Path.GetDirectoryName(typeof(SmartCardConfigXMLUtils).Assembly.Location), DefaultRegistryFileName);

                if (File.Exists(registryPath) == false)
                    throw new CommonException("Smart Card Registry '" + registryPath + "' does not exist", CommonReturnCode.NOT_FOUND);

                XElement root = XDocument.Load(registryPath).Root;

                foreach (XElement card in root.Elements("SmartCard"))
                {
                    SmartCardInfoAssociation assoc = new SmartCardInfoAssociation();
                    // Missing string attributes become null, but a missing Series attribute makes
                    // the uint cast throw, which fails the load with EXCEPTION_OCCURRED.
                    SCardInfo info = new SCardInfo
                    {
                        Name = (string)card.Attribute("Name"),
                        Manufacturer = (string)card.Attribute("Manufacturer"),
                        CardSeries = (uint)card.Attribute("Series"),
                        CardSeriesName = (string)card.Attribute("SeriesName")
                    };

                    // The ATR is hex text, for example "3B8F" becomes the two bytes 0x3B, 0x8F; an
                    // odd-length or non-hex value throws and fails the load.
                    foreach (XElement item in card.Elements("Interface"))
                        info.CardInterfaces.Interfaces.Add(new SCardInterface { ATRArray = Convert.FromHexString((string)item.Attribute("ATR")) });

                    foreach (XElement item in card.Elements("Applet"))
                        info.Applets.Add(new SCardAppletInfo { Name = (string)item.Attribute("Name") });

                    assoc.SmartCardInformation = info;

                    foreach (XElement item in card.Elements("DLLEntry"))
                    {
                        // Enum.Parse is case-sensitive and throws on an unknown or missing
                        // ProviderType name.
                        SmartCardDLLEntry entry = new SmartCardDLLEntry
                        {
                            ProviderType = Enum.Parse<SCardInterfaceProviderType>((string)item.Attribute("ProviderType")),
                            Path = (string)item.Attribute("Path")
                        };

                        // An exception here aborts the whole load, not just this entry; a null Tag
                        // is still added as an entry.
                        entry.Tag = LoadDLLEntryTag(entry);
                        assoc.DLLEntries.Add(entry);
                    }

                    registry.Associations.Add(assoc);
                    // The same SCardInfo instance goes into both lists, so reference lookups
                    // against SCardInfoReg.Cards find the matching association.
                    registry.SCardInfoReg.Cards.Add(info);
                }

                smartCardRegistry = registry;
            }
            catch (Exception e)
            {
                string errMsg = null;

                // This is an exact type test, so an exception derived from CommonException takes
                // the generic EXCEPTION_OCCURRED branch.
                if (e.GetType() == typeof(CommonException))
                {
                    retCode = (e as CommonException).returnCode;
                    errMsg = "Common Exception Occurred - " + e.Message;
                }
                else
                {
                    retCode = CommonReturnCode.EXCEPTION_OCCURRED;
                    errMsg = "Exception Occurred - " + e.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(errMsg);
            }

            return (retCode);
        }

        /// <summary>
        /// PKCS11_WRAPPER: the wrapper with the library loaded. CSP_PROCESSOR: the content
        /// processor, initialized with the library. Other types cache nothing.
        /// </summary>
        private static object LoadDLLEntryTag(SmartCardDLLEntry entry)
        {
            if (entry.ProviderType == SCardInterfaceProviderType.PKCS11_WRAPPER)
            {
                PKCS11Wrapper wrapper = new PKCS11Wrapper();

                PKCS11ReturnCode ckRes = wrapper.initPKCS11Library(entry.Path);
                // The PKCS#11 code is mapped to a CommonReturnCode and carried by the exception up
                // to the catch in LoadSmartCardRegistry.
                if (ckRes != PKCS11ReturnCode.OK)
                    throw new CommonException("initPKCS11Library failed for library '" + entry.Path + "'", HSPKCS11Utils.PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(ckRes));

                return (wrapper);
            }

            if (entry.ProviderType == SCardInterfaceProviderType.CSP_PROCESSOR)
            {
                HSPKCS11Utils.P11TokenCSPKeyContainerProcessor processor = new HSPKCS11Utils.P11TokenCSPKeyContainerProcessor();

                // The key must be "P11LibraryPath", the argument name the processor reads its
                // library path from.
                CommonReturnCode cRes = processor.InitializeProcessor(new Dictionary<string, string> { { "P11LibraryPath", entry.Path } });
                if (cRes != CommonReturnCode.OK)
                    throw new CommonException("InitializeProcessor failed for library '" + entry.Path + "'", cRes);

                return (processor);
            }

            return (null);
        }
    }
}
