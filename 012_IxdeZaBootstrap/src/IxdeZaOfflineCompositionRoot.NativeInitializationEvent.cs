using System;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>Raised just before the native environment starts initializing for a world, so a
        /// diagnostic can see the settings the environment is about to start with.</summary>
        public event Action NativeEnvironmentInitializationStarting;
    }
}
