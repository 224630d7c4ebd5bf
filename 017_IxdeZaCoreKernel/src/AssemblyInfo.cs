using System.Runtime.CompilerServices;

// The memory account's reservation slots and pending pairs are shared with the core parts that
// pool storage on it.
[assembly: InternalsVisibleTo("IxdeZa.Core.Entities")]
[assembly: InternalsVisibleTo("IxdeZa.Core.Simulation")]
