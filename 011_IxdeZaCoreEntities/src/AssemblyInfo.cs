using System.Runtime.CompilerServices;

// The inventory's construction escrow and held recovery target are shared with the parts that
// restore and rebuild inventories.
[assembly: InternalsVisibleTo("IxdeZa.Core.Persistence")]
[assembly: InternalsVisibleTo("IxdeZa.Core.Simulation")]
