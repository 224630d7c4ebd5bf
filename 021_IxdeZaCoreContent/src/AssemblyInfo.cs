using System.Runtime.CompilerServices;

// Simulation builds the resolved ability costs and effects of compiled formulas with the same
// internal constructors the pack catalog uses.
[assembly: InternalsVisibleTo("IxdeZa.Core.Simulation")]
