using System.Runtime.CompilerServices;

// The resolved ability effect and cost definitions are built by the simulation's formula compiler
// and authority as well.
[assembly: InternalsVisibleTo("IxdeZa.Core.Simulation")]
