using System.Runtime.CompilerServices;

// The offline composition root holds the session's pending background save between frames.
[assembly: InternalsVisibleTo("IxdeZa.Bootstrap")]
