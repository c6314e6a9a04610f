using System.Collections.Generic;

namespace HSSmartCardProcessor
{
    /// <summary>
    /// A card processor: loaded with its library through InitializeProcessor
    /// ("P11LibraryPath"), released through UninitializeProcessor.
    /// </summary>
    public interface ISCardProcessor
    {
        bool IsInitialized { get; }

        bool ReadOnly { get; }

        ISCardProcessorPlugin Parent { get; set; }

        SCardProcessorFlags ProcessorFlags { get; set; }

        HSUtils.CommonReturnCode InitializeProcessor(Dictionary<string, string> initArguments);

        HSUtils.CommonReturnCode UninitializeProcessor();
    }
}
