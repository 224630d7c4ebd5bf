/*
 * Contract for executing one command type, receiving the bus-assigned ticket and the submitting
 * context.
 */
namespace IxdeZa.Core.Application
{
    public interface IWorldCommandHandler<in TCommand>
        where TCommand : IWorldCommand
    {
        WorldCommandResult Execute(
            ulong ticket,
            WorldCommandContext context,
            TCommand command);
    }
}
