using System.Runtime.CompilerServices;

// The composition root drives the native worker's budgets, leases and frozen generation inputs
// that this integration keeps internal.
[assembly: InternalsVisibleTo("IxdeZa.Bootstrap")]
// The tests reach the native worker job, which stays internal.
[assembly: InternalsVisibleTo("IxdeZa.Tests")]
