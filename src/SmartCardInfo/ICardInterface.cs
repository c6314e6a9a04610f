using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// One interface of a card (contact, contactless ...), known by the ATR it answers with.
    /// </summary>
    public interface ICardInterface
    {
        byte[] ATRArray { get; }
    }

    /// <summary>
    /// Card interface read from the registry.
    /// </summary>
    public class SCardInterface : ICardInterface
    {
        public byte[] ATRArray { get; set; }
    }

    /// <summary>
    /// The interfaces of one card.
    /// </summary>
    public class SCardInterfaces
    {
        public List<ICardInterface> Interfaces { get; } = new List<ICardInterface>();
    }
}
