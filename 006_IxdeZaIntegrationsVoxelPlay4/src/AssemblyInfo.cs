using System.Runtime.CompilerServices;

// The composition root drives the native worker's budgets, leases and frozen generation inputs
// that this integration keeps internal.
[assembly: InternalsVisibleTo("IxdeZa.Bootstrap")]
