using System.Reflection;

namespace IxdeZa.Bootstrap
{
    /// <summary>Where a loaded assembly's file lies, for hashing its bytes into a build identity.</summary>
    public static class AssemblyExtension
    {
        /// <summary>The file the assembly was loaded from; empty when it was loaded from bytes.</summary>
        public static string GetLoadedAssemblyPath(this Assembly assembly)
        {
            return assembly == null ? string.Empty : assembly.Location;
        }
    }
}
