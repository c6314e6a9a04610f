namespace SmartCardInfo
{
    /// <summary>
    /// One applet of a card, as the registry lists it (handed out by a content processor as
    /// the card's active applet).
    /// </summary>
    public interface IAppletInfo
    {
        string Name { get; }
    }

    /// <summary>
    /// Applet read from the registry.
    /// </summary>
    public class SCardAppletInfo : IAppletInfo
    {
        public string Name { get; set; }
    }
}
