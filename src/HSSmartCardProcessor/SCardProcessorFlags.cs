using System;

namespace HSSmartCardProcessor
{
    /// <summary>
    /// Processor option bits.
    /// </summary>
    [Flags]
    public enum SCardProcessorFlags : uint
    {
        NONE = 0
    }
}
