/*
 * Lists the timber species and maps timber materials such as "timber/moss" to display titles, file
 * names and shape tokens.
 */
using System.Collections.Generic;
namespace IxdeZa.Packs.BuiltIn
{
    public static class BuiltInTimberCatalog
    {
        public static IReadOnlyList<string> Species { get; } = System.Array.AsReadOnly(new[]
        { "forest", "grassforest", "savannah", "snow", "ancient", "moss", "hqforest", "hqforest2"});
        /// <summary>
        /// Parallel to Species by index, so the two arrays must keep the same length and order.
        /// </summary>
        private static readonly string[] Titles =
        { "rừng", "đồng cỏ", "savanna", "vùng tuyết", "cổ thụ", "phủ rêu", "rừng rậm", "rừng rậm sáng" };
        public static bool IsTimber(string material) => material != null &&
            material.StartsWith("timber/", System.StringComparison.Ordinal);
        /// <summary>
        /// For ("timber/moss", "block") this yields "plank"; any other material or shape is
        /// returned unchanged.
        /// </summary>
        public static string ShapeToken(string material, string shape) =>
            IsTimber(material) && shape == "block" ? "plank" : shape;
        public static string FileMaterial(string material) => material.Replace('/', '_');
        public static string MaterialTitle(string material)
        {
            // "timber/moss" matches index 5 and gets "gỗ " plus Titles[5]; an unknown material
            // throws.
            for (int index = 0; index < Species.Count; index++)
                if (material == "timber/" + Species[index]) return "gỗ " + Titles[index];
            throw new System.ArgumentOutOfRangeException("material", material, "Unknown timber species.");
        }
    }
}
