using SmartCardAccessProviders;

namespace SmartCardInfo
{
    /// <summary>
    /// A library that serves a card for one provider type. Tag caches the object loaded for it:
    /// the PKCS11Wrapper for PKCS11_WRAPPER, the content processor for CSP_PROCESSOR.
    /// </summary>
    public class SmartCardDLLEntry
    {
        public SCardInterfaceProviderType ProviderType { get; set; }

        public string Path { get; set; }

        public object Tag { get; set; }
    }
}
