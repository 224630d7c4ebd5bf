namespace IxdeZa.Core.Application
{
    /// <summary>
    /// Marker for a command that the world command bus queues and routes to the handler
    /// registered for its exact runtime type.
    /// </summary>
    public interface IWorldCommand
    {
    }
}
