using System.Runtime.CompilerServices;

// The revision store's publication, recovery-aggregate and durable-decision steps are driven by
// the parts that replicate, save and host the world.
[assembly: InternalsVisibleTo("IxdeZa.Core.Persistence")]
[assembly: InternalsVisibleTo("IxdeZa.Core.Simulation")]
[assembly: InternalsVisibleTo("IxdeZa.Core.Network.Runtime")]
[assembly: InternalsVisibleTo("IxdeZa.Integrations.VoxelPlay4")]
[assembly: InternalsVisibleTo("IxdeZa.Bootstrap")]
