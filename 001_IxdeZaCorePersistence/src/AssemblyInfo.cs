using System.Runtime.CompilerServices;

// The network runtime stages, publishes and validates saves through the services' internal
// capture and baseline members.
[assembly: InternalsVisibleTo("IxdeZa.Core.Network.Runtime")]
