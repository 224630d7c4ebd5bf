using System.Runtime.CompilerServices;

// The restore coordinators rebuild the ability and timed projectile authorities through their
// construction and retirement escrows; the ready session commits a template edit's revision lease;
// the composition root stages template captures and source intents and finalizes recovery.
[assembly: InternalsVisibleTo("IxdeZa.Core.Persistence")]
[assembly: InternalsVisibleTo("IxdeZa.Core.Network.Runtime")]
[assembly: InternalsVisibleTo("IxdeZa.Bootstrap")]
