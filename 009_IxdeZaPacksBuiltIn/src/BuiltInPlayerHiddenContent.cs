using System.Collections.Generic;
using IxdeZa.Core.Content;

namespace IxdeZa.Packs.BuiltIn
{
    /// <summary>
    /// Review-driven player-surface policy. The original template items remain present
    /// and immutable; this catalogue is the one explicit place where a reviewed authoring
    /// default is kept out of the survival/creative/recipe surface.
    /// </summary>
    public static class BuiltInPlayerHiddenContent
    {
        /// <summary>
        /// The same key string as the house entry in the native source item list.
        /// </summary>
        public static readonly ContentKey TestHouseItem = ContentKey.Parse("ixdeza:item/vp/worlds/earth/items/structures/house1");
        /// <summary>
        /// The reason strings are returned as-is by ReasonFor. A repeated key makes the initializer
        /// throw during type initialization.
        /// </summary>
        private static readonly Dictionary<ContentKey, string> Reasons = new Dictionary<ContentKey, string>
        {
            { TestHouseItem, "Đồ thử của Voxel Play: ẩn khỏi túi đồ, sáng tạo và công thức (rà soát 2026-11-26)." },
            { ContentKey.Parse("built_in:item/vp/voxelplay/defaults/defaultvoxel"), "Khối dự phòng của Voxel Play (rà soát 2026-11-28)." },
            { ContentKey.Parse("built_in:item/vp/worlds/colorizer/voxels/solid/solidvoxel"), "Khối thử tô màu của Voxel Play (rà soát 2026-11-28)." },
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/6-numbers/voxel6sides"), "Khối thử 6 mặt có số của Voxel Play (rà soát 2026-11-28)." },
            // Animated, bevel/high-poly, grid, instanced, wall-map, green blob, and transparent
            // sample voxels are not gameplay materials.
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/animated/animatedtextures"), "Khối thử texture động của Voxel Play (rà soát 2026-11-28)." },
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/bevelledcube/bevelledcube"), "Khối thử vát cạnh của Voxel Play (rà soát 2026-11-28)." },
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/grid/voxelgrid"), "Khối thử lưới của Voxel Play (rà soát 2026-11-28)." },
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/instanced/voxelinstancedexample"), "Ví dụ GPU instancing của Voxel Play (rà soát 2026-11-28)." },
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/worldspacemappedwithbumpmap/worldspacemapped"), "Ví dụ texture theo toạ độ thế giới của Voxel Play (rà soát 2026-11-28)." },
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/greenblob/voxelgreenblob"), "Khối thử dạng mềm của Voxel Play (rà soát 2026-11-28)." },
            { ContentKey.Parse("built_in:item/vp/worlds/hqforest/voxels/other/transparent/hqtransparentcube"), "Khối thử trong suốt của Voxel Play (rà soát 2026-11-28)." },
            // A picture sample does not fit the project's material style.
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/decorations/wallpicture/voxelwallpicture"), "Tranh mẫu của Voxel Play, không hợp phong cách (rà soát 2026-11-28)." },
            // Lava is a hazard, not a holdable material.
            { ContentKey.Parse("built_in:item/vp/worlds/hqforest/voxels/pbr/lava/lava_04"), "Dung nham: khối nguy hiểm, không cầm được (rà soát 2026-11-28)." },
            // The sample ground voxel duplicates the regular ground material.
            { ContentKey.Parse("built_in:item/vp/worlds/hqforest/voxels/other/ground/biggroundvoxel"), "Đất mẫu của Voxel Play, trùng đất thường (rà soát 2026-11-28)." }
            ,
            // A second sandstone material would overlap the project's existing sandstone
            // recipe material.
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/sandstone/voxelsandstone"), "Đá sa thạch của Voxel Play, trùng đá cát của dự án (có công thức) (rà soát 2026-11-28)." },
            // Solid Rock stays as the world base; breaking it yields the regular stone block,
            // so its raw voxel item is hidden from non-creative surfaces.
            { ContentKey.Parse("built_in:item/vp/worlds/earth/voxels/other/solidrock/voxelsolidrock"), "Đá đặc: khối nền giữ nguyên, đập ra khối đá thường; item chỉ thừa ở chế độ sáng tạo (rà soát 2026-11-28)." }
        };

        /// <summary>
        /// Dictionary order is unspecified, so sort these keys before persisting or hashing them.
        /// </summary>
        public static IEnumerable<ContentKey> Keys { get { return Reasons.Keys; } }
        /// <summary>
        /// Invalid keys are always reported as visible.
        /// </summary>
        public static bool IsHidden(ContentKey key) { return key.IsValid && Reasons.ContainsKey(key); }
        /// <summary>
        /// Returns null for invalid or unlisted keys.
        /// </summary>
        public static string ReasonFor(ContentKey key) { string reason; return key.IsValid && Reasons.TryGetValue(key, out reason) ? reason : null; }
    }
}
