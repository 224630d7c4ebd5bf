// Stand-in for UnityEngine.Assemblies.CurrentAssemblies (the assemblies loaded into the player).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Assemblies
{
    public static partial class CurrentAssemblies
    {
        public static IEnumerable<Assembly> GetLoadedAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }
    }
}
