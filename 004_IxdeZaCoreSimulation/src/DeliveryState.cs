/*
 * Delivery states numbered from 1, so zero matches no named state.
 */
namespace IxdeZa.Core.Simulation;

public enum DeliveryState : byte
{
    Available = 1, InTransit, Delivered, Failed
}
