using System;
using UnityEngine;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Keeps a probe's optional diagnostics from failing the probe itself: a detail that throws
    /// is logged and reported as missing.
    /// </summary>
    internal static class IxdeZaProbeBoundary
    {
        /// <summary>The detail's text, or null when it has none or its description throws.</summary>
        internal static string SafeNaturalDetail(Func<string> detail)
        {
            try
            {
                return detail();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("IxdeZa probe natural detail unavailable: " + exception.GetType().Name + ": " + exception.Message);
                return null;
            }
        }
    }
}
