using System.Runtime.CompilerServices;

// The offline root reserves the creature scene's presentation for a template placement through
// members this pack keeps internal.
[assembly: InternalsVisibleTo("IxdeZa.Bootstrap")]
