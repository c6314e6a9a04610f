namespace HSSmartCardProcessor
{
    /// <summary>
    /// Hands out the processor of a registry entry. Both arguments may be null (no context).
    /// </summary>
    public interface ISCardProcessorPlugin
    {
        object GetProcessorInstance(object cardInfo, object arguments);
    }
}
