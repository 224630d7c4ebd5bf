using System.Runtime.CompilerServices;

// The restore coordinators rebuild the ability and timed projectile authorities through their
// construction and retirement escrows.
[assembly: InternalsVisibleTo("IxdeZa.Core.Persistence")]
