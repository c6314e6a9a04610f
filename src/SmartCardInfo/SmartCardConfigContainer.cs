namespace SmartCardInfo
{
    /// <summary>
    /// The card found in a reader and the library entry chosen to serve it. tag holds what the
    /// producer attaches (the reader's SCardReaderAttribs).
    /// </summary>
    public class SmartCardConfigContainer
    {
        public SCardInfo smartCardInfo { get; set; }

        public SmartCardDLLEntry activeSmartCardProcessor { get; set; }

        public object tag { get; set; }
    }
}
