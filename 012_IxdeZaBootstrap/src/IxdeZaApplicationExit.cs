using System;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// The single application-exit boundary for IxdeZa code. Production uses Unity's
    /// ordinary <see cref="Application.Quit(int)"/>; native-worker tests install one callback
    /// so generation, cancellation and failure paths can be exercised without terminating
    /// the automated shell. It has no cancel/can-quit logic and intentionally never calls
    /// <c>Application.Unload()</c>.
    /// </summary>
    public static class IxdeZaApplicationExit
    {
        /// <summary>
        /// Write-only. While set, Request calls it instead of quitting; setting null restores
        /// Application.Quit.
        /// </summary>
        public static Action<int> Override { private get; set; }

        public static void Request(int exitCode)
        {
            // Read once, so a concurrent reset cannot null it between the check and the call.
            Action<int> exit = Override;
            if (exit != null) exit(exitCode);
            else Application.Quit(exitCode);
        }
    }
}
