using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// A supported card as the registry describes it. A card series is known both by number
    /// and by name.
    /// </summary>
    public class SCardInfo
    {
        public string Name { get; set; }

        public string Manufacturer { get; set; }

        public uint CardSeries { get; set; }

        public string CardSeriesName { get; set; }

        public SCardInterfaces CardInterfaces { get; } = new SCardInterfaces();

        public List<IAppletInfo> Applets { get; } = new List<IAppletInfo>();
    }
}
