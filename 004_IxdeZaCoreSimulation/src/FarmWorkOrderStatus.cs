/*
 * Work order states numbered 1 to 3; zero matches no member.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Core.Simulation;

public enum FarmWorkOrderStatus : byte
{
    Active = 1, Fulfilled, Expired
}
