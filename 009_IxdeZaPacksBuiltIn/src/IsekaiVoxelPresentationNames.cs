/*
 * Builds one lookup from voxel key strings to a two-element array holding a Vietnamese and an
 * English display name. The private dictionary is created with ordinal comparison, so keys match
 * only on exact, case-sensitive characters with no culture rules. It is filled in two stages: the
 * static field initializer writes the literal entries through the indexer, then the static
 * constructor walks four content tables in a fixed order and writes their names over the same
 * dictionary. Every write, literal or from a table, goes through the indexer setter, so a repeated
 * key never throws and the value written last is the one kept.
 */
using System;
using System.Collections.Generic;

namespace IxdeZa.Packs.BuiltIn
{
    /// <summary>
    /// The designer-facing Vietnamese + English names of the Isekai block voxels, keyed by voxel key,
    /// so placed blocks show a readable name instead of their raw key (<c>isekai:voxel/wheat</c>).
    ///
    /// The table holds the hand-authored block voxels: workstations, ores, fence gates and the
    /// window and door variants per timber. Furnishings are filled from
    /// <see cref="IsekaiFurnitureContent.Pieces"/> (one entry per orientation), farm voxels from
    /// <see cref="IsekaiFarmContent.Voxels"/>, floor rugs from <see cref="IsekaiRugContent.Pieces"/>
    /// and flowers/herbs from <see cref="IsekaiFloraContent.Plants"/>, so their key/VI/EN literals are
    /// not repeated here. Those owner tables are folded in last and overwrite any key already present.
    /// </summary>
    public static class IsekaiVoxelPresentationNames
    {
        // Each entry is { Vietnamese name, English name }.
        private static readonly Dictionary<string, string[]> Names =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["isekai:voxel/bamboo_culm_tip"] = new[] { "Ngọn tre", "Bamboo tip" },
                ["isekai:voxel/bamboo_shoot"] = new[] { "Măng tre", "Bamboo shoot" },
                ["isekai:voxel/bamboo_root_turf"] = new[] { "Đất cỏ rễ tre", "Bamboo-root turf" },
                ["isekai:voxel/paper_lantern"] = new[] { "Đèn lồng giấy", "Paper lantern" },
                ["isekai:voxel/royal_banner"] = new[] { "Cờ hoàng gia", "Royal banner" },
                ["isekai:voxel/brazier"] = new[] { "Lò lửa", "Brazier" },
                ["isekai:voxel/carpenter_bench"] = new[] { "Bàn mộc", "Carpenter bench" },
                ["isekai:voxel/forge"] = new[] { "Lò rèn", "Forge" },
                ["isekai:voxel/apothecary_table"] = new[] { "Bàn thuốc", "Apothecary table" },
                ["isekai:voxel/spirit_refinery"] = new[] { "Lò luyện linh thạch", "Spirit-stone refinery" },
                ["isekai:voxel/iron_ore"] = new[] { "Quặng sắt", "Iron ore" },
                ["isekai:voxel/sulfur_ore"] = new[] { "Quặng lưu huỳnh", "Sulfur ore" },
                // Fence gates, windows and doors: a closed and an open voxel per timber.
                ["isekai:voxel/fence_gate_forest"] = new[] { "Cửa rào · gỗ rừng", "Fence gate · forest timber" },
                ["isekai:voxel/fence_gate_grassforest"] = new[] { "Cửa rào · gỗ đồng cỏ", "Fence gate · grassforest timber" },
                ["isekai:voxel/fence_gate_savannah"] = new[] { "Cửa rào · gỗ xavan", "Fence gate · savannah timber" },
                ["isekai:voxel/fence_gate_snow"] = new[] { "Cửa rào · gỗ tuyết", "Fence gate · snow timber" },
                ["isekai:voxel/fence_gate_moss"] = new[] { "Cửa rào · gỗ rêu", "Fence gate · moss timber" },
                ["isekai:voxel/fence_gate_ancient"] = new[] { "Cửa rào · gỗ cổ thụ", "Fence gate · ancient timber" },
                ["isekai:voxel/fence_gate_hqforest"] = new[] { "Cửa rào · gỗ rừng già", "Fence gate · hqforest timber" },
                ["isekai:voxel/fence_gate_forest_open"] = new[] { "Cửa rào (mở) · gỗ rừng", "Fence gate (open) · forest timber" },
                ["isekai:voxel/fence_gate_grassforest_open"] = new[] { "Cửa rào (mở) · gỗ đồng cỏ", "Fence gate (open) · grassforest timber" },
                ["isekai:voxel/fence_gate_savannah_open"] = new[] { "Cửa rào (mở) · gỗ xavan", "Fence gate (open) · savannah timber" },
                ["isekai:voxel/fence_gate_snow_open"] = new[] { "Cửa rào (mở) · gỗ tuyết", "Fence gate (open) · snow timber" },
                ["isekai:voxel/fence_gate_moss_open"] = new[] { "Cửa rào (mở) · gỗ rêu", "Fence gate (open) · moss timber" },
                ["isekai:voxel/fence_gate_ancient_open"] = new[] { "Cửa rào (mở) · gỗ cổ thụ", "Fence gate (open) · ancient timber" },
                ["isekai:voxel/fence_gate_hqforest_open"] = new[] { "Cửa rào (mở) · gỗ rừng già", "Fence gate (open) · hqforest timber" },
                ["isekai:voxel/lattice_window_forest"] = new[] { "Cửa sổ song gỗ · gỗ rừng", "Lattice window · forest timber" },
                ["isekai:voxel/lattice_window_grassforest"] = new[] { "Cửa sổ song gỗ · gỗ đồng cỏ", "Lattice window · grassforest timber" },
                ["isekai:voxel/lattice_window_savannah"] = new[] { "Cửa sổ song gỗ · gỗ xavan", "Lattice window · savannah timber" },
                ["isekai:voxel/lattice_window_snow"] = new[] { "Cửa sổ song gỗ · gỗ tuyết", "Lattice window · snow timber" },
                ["isekai:voxel/lattice_window_moss"] = new[] { "Cửa sổ song gỗ · gỗ rêu", "Lattice window · moss timber" },
                ["isekai:voxel/lattice_window_ancient"] = new[] { "Cửa sổ song gỗ · gỗ cổ thụ", "Lattice window · ancient timber" },
                ["isekai:voxel/lattice_window_hqforest"] = new[] { "Cửa sổ song gỗ · gỗ rừng già", "Lattice window · hqforest timber" },
                ["isekai:voxel/lattice_window_forest_open"] = new[] { "Cửa sổ song gỗ (mở) · gỗ rừng", "Lattice window (open) · forest timber" },
                ["isekai:voxel/lattice_window_grassforest_open"] = new[] { "Cửa sổ song gỗ (mở) · gỗ đồng cỏ", "Lattice window (open) · grassforest timber" },
                ["isekai:voxel/lattice_window_savannah_open"] = new[] { "Cửa sổ song gỗ (mở) · gỗ xavan", "Lattice window (open) · savannah timber" },
                ["isekai:voxel/lattice_window_snow_open"] = new[] { "Cửa sổ song gỗ (mở) · gỗ tuyết", "Lattice window (open) · snow timber" },
                ["isekai:voxel/lattice_window_moss_open"] = new[] { "Cửa sổ song gỗ (mở) · gỗ rêu", "Lattice window (open) · moss timber" },
                ["isekai:voxel/lattice_window_ancient_open"] = new[] { "Cửa sổ song gỗ (mở) · gỗ cổ thụ", "Lattice window (open) · ancient timber" },
                ["isekai:voxel/lattice_window_hqforest_open"] = new[] { "Cửa sổ song gỗ (mở) · gỗ rừng già", "Lattice window (open) · hqforest timber" },
                ["isekai:voxel/lattice_window_side_forest"] = new[] { "Cửa sổ song gỗ hông · gỗ rừng", "Side lattice window · forest timber" },
                ["isekai:voxel/lattice_window_side_grassforest"] = new[] { "Cửa sổ song gỗ hông · gỗ đồng cỏ", "Side lattice window · grassforest timber" },
                ["isekai:voxel/lattice_window_side_savannah"] = new[] { "Cửa sổ song gỗ hông · gỗ xavan", "Side lattice window · savannah timber" },
                ["isekai:voxel/lattice_window_side_snow"] = new[] { "Cửa sổ song gỗ hông · gỗ tuyết", "Side lattice window · snow timber" },
                ["isekai:voxel/lattice_window_side_moss"] = new[] { "Cửa sổ song gỗ hông · gỗ rêu", "Side lattice window · moss timber" },
                ["isekai:voxel/lattice_window_side_ancient"] = new[] { "Cửa sổ song gỗ hông · gỗ cổ thụ", "Side lattice window · ancient timber" },
                ["isekai:voxel/lattice_window_side_hqforest"] = new[] { "Cửa sổ song gỗ hông · gỗ rừng già", "Side lattice window · hqforest timber" },
                ["isekai:voxel/lattice_window_side_forest_open"] = new[] { "Cửa sổ song gỗ hông (mở) · gỗ rừng", "Side lattice window (open) · forest timber" },
                ["isekai:voxel/lattice_window_side_grassforest_open"] = new[] { "Cửa sổ song gỗ hông (mở) · gỗ đồng cỏ", "Side lattice window (open) · grassforest timber" },
                ["isekai:voxel/lattice_window_side_savannah_open"] = new[] { "Cửa sổ song gỗ hông (mở) · gỗ xavan", "Side lattice window (open) · savannah timber" },
                ["isekai:voxel/lattice_window_side_snow_open"] = new[] { "Cửa sổ song gỗ hông (mở) · gỗ tuyết", "Side lattice window (open) · snow timber" },
                ["isekai:voxel/lattice_window_side_moss_open"] = new[] { "Cửa sổ song gỗ hông (mở) · gỗ rêu", "Side lattice window (open) · moss timber" },
                ["isekai:voxel/lattice_window_side_ancient_open"] = new[] { "Cửa sổ song gỗ hông (mở) · gỗ cổ thụ", "Side lattice window (open) · ancient timber" },
                ["isekai:voxel/lattice_window_side_hqforest_open"] = new[] { "Cửa sổ song gỗ hông (mở) · gỗ rừng già", "Side lattice window (open) · hqforest timber" },
                ["isekai:voxel/glass_window_forest"] = new[] { "Cửa sổ kính · gỗ rừng", "Glass window · forest timber" },
                ["isekai:voxel/glass_window_forest_open"] = new[] { "Cửa sổ kính (mở) · gỗ rừng", "Glass window (open) · forest timber" },
                ["isekai:voxel/glass_window_side_forest"] = new[] { "Cửa sổ kính hông · gỗ rừng", "Side glass window · forest timber" },
                ["isekai:voxel/glass_window_side_forest_open"] = new[] { "Cửa sổ kính hông (mở) · gỗ rừng", "Side glass window (open) · forest timber" },
                ["isekai:voxel/glass_door_forest"] = new[] { "Cửa kính · gỗ rừng", "Glass door · forest timber" },
                ["isekai:voxel/glass_door_forest_open"] = new[] { "Cửa kính (mở) · gỗ rừng", "Glass door (open) · forest timber" },
                ["isekai:voxel/glass_window_grassforest"] = new[] { "Cửa sổ kính · gỗ đồng cỏ", "Glass window · grassforest timber" },
                ["isekai:voxel/glass_window_grassforest_open"] = new[] { "Cửa sổ kính (mở) · gỗ đồng cỏ", "Glass window (open) · grassforest timber" },
                ["isekai:voxel/glass_window_side_grassforest"] = new[] { "Cửa sổ kính hông · gỗ đồng cỏ", "Side glass window · grassforest timber" },
                ["isekai:voxel/glass_window_side_grassforest_open"] = new[] { "Cửa sổ kính hông (mở) · gỗ đồng cỏ", "Side glass window (open) · grassforest timber" },
                ["isekai:voxel/glass_door_grassforest"] = new[] { "Cửa kính · gỗ đồng cỏ", "Glass door · grassforest timber" },
                ["isekai:voxel/glass_door_grassforest_open"] = new[] { "Cửa kính (mở) · gỗ đồng cỏ", "Glass door (open) · grassforest timber" },
                ["isekai:voxel/glass_window_savannah"] = new[] { "Cửa sổ kính · gỗ xavan", "Glass window · savannah timber" },
                ["isekai:voxel/glass_window_savannah_open"] = new[] { "Cửa sổ kính (mở) · gỗ xavan", "Glass window (open) · savannah timber" },
                ["isekai:voxel/glass_window_side_savannah"] = new[] { "Cửa sổ kính hông · gỗ xavan", "Side glass window · savannah timber" },
                ["isekai:voxel/glass_window_side_savannah_open"] = new[] { "Cửa sổ kính hông (mở) · gỗ xavan", "Side glass window (open) · savannah timber" },
                ["isekai:voxel/glass_door_savannah"] = new[] { "Cửa kính · gỗ xavan", "Glass door · savannah timber" },
                ["isekai:voxel/glass_door_savannah_open"] = new[] { "Cửa kính (mở) · gỗ xavan", "Glass door (open) · savannah timber" },
                ["isekai:voxel/glass_window_snow"] = new[] { "Cửa sổ kính · gỗ tuyết", "Glass window · snow timber" },
                ["isekai:voxel/glass_window_snow_open"] = new[] { "Cửa sổ kính (mở) · gỗ tuyết", "Glass window (open) · snow timber" },
                ["isekai:voxel/glass_window_side_snow"] = new[] { "Cửa sổ kính hông · gỗ tuyết", "Side glass window · snow timber" },
                ["isekai:voxel/glass_window_side_snow_open"] = new[] { "Cửa sổ kính hông (mở) · gỗ tuyết", "Side glass window (open) · snow timber" },
                ["isekai:voxel/glass_door_snow"] = new[] { "Cửa kính · gỗ tuyết", "Glass door · snow timber" },
                ["isekai:voxel/glass_door_snow_open"] = new[] { "Cửa kính (mở) · gỗ tuyết", "Glass door (open) · snow timber" },
                ["isekai:voxel/glass_window_moss"] = new[] { "Cửa sổ kính · gỗ rêu", "Glass window · moss timber" },
                ["isekai:voxel/glass_window_moss_open"] = new[] { "Cửa sổ kính (mở) · gỗ rêu", "Glass window (open) · moss timber" },
                ["isekai:voxel/glass_window_side_moss"] = new[] { "Cửa sổ kính hông · gỗ rêu", "Side glass window · moss timber" },
                ["isekai:voxel/glass_window_side_moss_open"] = new[] { "Cửa sổ kính hông (mở) · gỗ rêu", "Side glass window (open) · moss timber" },
                ["isekai:voxel/glass_door_moss"] = new[] { "Cửa kính · gỗ rêu", "Glass door · moss timber" },
                ["isekai:voxel/glass_door_moss_open"] = new[] { "Cửa kính (mở) · gỗ rêu", "Glass door (open) · moss timber" },
                ["isekai:voxel/glass_window_ancient"] = new[] { "Cửa sổ kính · gỗ cổ thụ", "Glass window · ancient timber" },
                ["isekai:voxel/glass_window_ancient_open"] = new[] { "Cửa sổ kính (mở) · gỗ cổ thụ", "Glass window (open) · ancient timber" },
                ["isekai:voxel/glass_window_side_ancient"] = new[] { "Cửa sổ kính hông · gỗ cổ thụ", "Side glass window · ancient timber" },
                ["isekai:voxel/glass_window_side_ancient_open"] = new[] { "Cửa sổ kính hông (mở) · gỗ cổ thụ", "Side glass window (open) · ancient timber" },
                ["isekai:voxel/glass_door_ancient"] = new[] { "Cửa kính · gỗ cổ thụ", "Glass door · ancient timber" },
                ["isekai:voxel/glass_door_ancient_open"] = new[] { "Cửa kính (mở) · gỗ cổ thụ", "Glass door (open) · ancient timber" },
                ["isekai:voxel/glass_window_hqforest"] = new[] { "Cửa sổ kính · gỗ rừng già", "Glass window · hqforest timber" },
                ["isekai:voxel/glass_window_hqforest_open"] = new[] { "Cửa sổ kính (mở) · gỗ rừng già", "Glass window (open) · hqforest timber" },
                ["isekai:voxel/glass_window_side_hqforest"] = new[] { "Cửa sổ kính hông · gỗ rừng già", "Side glass window · hqforest timber" },
                ["isekai:voxel/glass_window_side_hqforest_open"] = new[] { "Cửa sổ kính hông (mở) · gỗ rừng già", "Side glass window (open) · hqforest timber" },
                ["isekai:voxel/glass_door_hqforest"] = new[] { "Cửa kính · gỗ rừng già", "Glass door · hqforest timber" },
                ["isekai:voxel/glass_door_hqforest_open"] = new[] { "Cửa kính (mở) · gỗ rừng già", "Glass door (open) · hqforest timber" },
                ["isekai:voxel/glass_door_side_forest"] = new[] { "Cửa kính hông · gỗ rừng", "Side glass door · forest timber" },
                ["isekai:voxel/glass_door_side_forest_open"] = new[] { "Cửa kính hông (mở) · gỗ rừng", "Side glass door (open) · forest timber" },
                ["isekai:voxel/fence_gate_side_forest"] = new[] { "Cửa rào hông · gỗ rừng", "Side fence gate · forest timber" },
                ["isekai:voxel/fence_gate_side_forest_open"] = new[] { "Cửa rào hông (mở) · gỗ rừng", "Side fence gate (open) · forest timber" },
                ["isekai:voxel/sliding_window_forest"] = new[] { "Cửa sổ kéo · gỗ rừng", "Sliding window · forest timber" },
                ["isekai:voxel/sliding_window_forest_open"] = new[] { "Cửa sổ kéo (mở) · gỗ rừng", "Sliding window (open) · forest timber" },
                ["isekai:voxel/sliding_window_side_forest"] = new[] { "Cửa sổ kéo hông · gỗ rừng", "Side sliding window · forest timber" },
                ["isekai:voxel/sliding_window_side_forest_open"] = new[] { "Cửa sổ kéo hông (mở) · gỗ rừng", "Side sliding window (open) · forest timber" },
                ["isekai:voxel/awning_window_north_forest"] = new[] { "Cửa sổ chống (mở về bắc) · gỗ rừng", "Awning window (opens north) · forest timber" },
                ["isekai:voxel/awning_window_north_forest_open"] = new[] { "Cửa sổ chống (mở về bắc) (mở) · gỗ rừng", "Awning window (opens north) (open) · forest timber" },
                ["isekai:voxel/drop_window_north_forest"] = new[] { "Cửa sổ sập (mở về bắc) · gỗ rừng", "Drop window (opens north) · forest timber" },
                ["isekai:voxel/drop_window_north_forest_open"] = new[] { "Cửa sổ sập (mở về bắc) (mở) · gỗ rừng", "Drop window (opens north) (open) · forest timber" },
                ["isekai:voxel/awning_window_east_forest"] = new[] { "Cửa sổ chống (mở về đông) · gỗ rừng", "Awning window (opens east) · forest timber" },
                ["isekai:voxel/awning_window_east_forest_open"] = new[] { "Cửa sổ chống (mở về đông) (mở) · gỗ rừng", "Awning window (opens east) (open) · forest timber" },
                ["isekai:voxel/drop_window_east_forest"] = new[] { "Cửa sổ sập (mở về đông) · gỗ rừng", "Drop window (opens east) · forest timber" },
                ["isekai:voxel/drop_window_east_forest_open"] = new[] { "Cửa sổ sập (mở về đông) (mở) · gỗ rừng", "Drop window (opens east) (open) · forest timber" },
                ["isekai:voxel/awning_window_south_forest"] = new[] { "Cửa sổ chống (mở về nam) · gỗ rừng", "Awning window (opens south) · forest timber" },
                ["isekai:voxel/awning_window_south_forest_open"] = new[] { "Cửa sổ chống (mở về nam) (mở) · gỗ rừng", "Awning window (opens south) (open) · forest timber" },
                ["isekai:voxel/drop_window_south_forest"] = new[] { "Cửa sổ sập (mở về nam) · gỗ rừng", "Drop window (opens south) · forest timber" },
                ["isekai:voxel/drop_window_south_forest_open"] = new[] { "Cửa sổ sập (mở về nam) (mở) · gỗ rừng", "Drop window (opens south) (open) · forest timber" },
                ["isekai:voxel/awning_window_west_forest"] = new[] { "Cửa sổ chống (mở về tây) · gỗ rừng", "Awning window (opens west) · forest timber" },
                ["isekai:voxel/awning_window_west_forest_open"] = new[] { "Cửa sổ chống (mở về tây) (mở) · gỗ rừng", "Awning window (opens west) (open) · forest timber" },
                ["isekai:voxel/drop_window_west_forest"] = new[] { "Cửa sổ sập (mở về tây) · gỗ rừng", "Drop window (opens west) · forest timber" },
                ["isekai:voxel/drop_window_west_forest_open"] = new[] { "Cửa sổ sập (mở về tây) (mở) · gỗ rừng", "Drop window (opens west) (open) · forest timber" },
                ["isekai:voxel/glass_door_side_grassforest"] = new[] { "Cửa kính hông · gỗ đồng cỏ", "Side glass door · grassforest timber" },
                ["isekai:voxel/glass_door_side_grassforest_open"] = new[] { "Cửa kính hông (mở) · gỗ đồng cỏ", "Side glass door (open) · grassforest timber" },
                ["isekai:voxel/fence_gate_side_grassforest"] = new[] { "Cửa rào hông · gỗ đồng cỏ", "Side fence gate · grassforest timber" },
                ["isekai:voxel/fence_gate_side_grassforest_open"] = new[] { "Cửa rào hông (mở) · gỗ đồng cỏ", "Side fence gate (open) · grassforest timber" },
                ["isekai:voxel/sliding_window_grassforest"] = new[] { "Cửa sổ kéo · gỗ đồng cỏ", "Sliding window · grassforest timber" },
                ["isekai:voxel/sliding_window_grassforest_open"] = new[] { "Cửa sổ kéo (mở) · gỗ đồng cỏ", "Sliding window (open) · grassforest timber" },
                ["isekai:voxel/sliding_window_side_grassforest"] = new[] { "Cửa sổ kéo hông · gỗ đồng cỏ", "Side sliding window · grassforest timber" },
                ["isekai:voxel/sliding_window_side_grassforest_open"] = new[] { "Cửa sổ kéo hông (mở) · gỗ đồng cỏ", "Side sliding window (open) · grassforest timber" },
                ["isekai:voxel/awning_window_north_grassforest"] = new[] { "Cửa sổ chống (mở về bắc) · gỗ đồng cỏ", "Awning window (opens north) · grassforest timber" },
                ["isekai:voxel/awning_window_north_grassforest_open"] = new[] { "Cửa sổ chống (mở về bắc) (mở) · gỗ đồng cỏ", "Awning window (opens north) (open) · grassforest timber" },
                ["isekai:voxel/drop_window_north_grassforest"] = new[] { "Cửa sổ sập (mở về bắc) · gỗ đồng cỏ", "Drop window (opens north) · grassforest timber" },
                ["isekai:voxel/drop_window_north_grassforest_open"] = new[] { "Cửa sổ sập (mở về bắc) (mở) · gỗ đồng cỏ", "Drop window (opens north) (open) · grassforest timber" },
                ["isekai:voxel/awning_window_east_grassforest"] = new[] { "Cửa sổ chống (mở về đông) · gỗ đồng cỏ", "Awning window (opens east) · grassforest timber" },
                ["isekai:voxel/awning_window_east_grassforest_open"] = new[] { "Cửa sổ chống (mở về đông) (mở) · gỗ đồng cỏ", "Awning window (opens east) (open) · grassforest timber" },
                ["isekai:voxel/drop_window_east_grassforest"] = new[] { "Cửa sổ sập (mở về đông) · gỗ đồng cỏ", "Drop window (opens east) · grassforest timber" },
                ["isekai:voxel/drop_window_east_grassforest_open"] = new[] { "Cửa sổ sập (mở về đông) (mở) · gỗ đồng cỏ", "Drop window (opens east) (open) · grassforest timber" },
                ["isekai:voxel/awning_window_south_grassforest"] = new[] { "Cửa sổ chống (mở về nam) · gỗ đồng cỏ", "Awning window (opens south) · grassforest timber" },
                ["isekai:voxel/awning_window_south_grassforest_open"] = new[] { "Cửa sổ chống (mở về nam) (mở) · gỗ đồng cỏ", "Awning window (opens south) (open) · grassforest timber" },
                ["isekai:voxel/drop_window_south_grassforest"] = new[] { "Cửa sổ sập (mở về nam) · gỗ đồng cỏ", "Drop window (opens south) · grassforest timber" },
                ["isekai:voxel/drop_window_south_grassforest_open"] = new[] { "Cửa sổ sập (mở về nam) (mở) · gỗ đồng cỏ", "Drop window (opens south) (open) · grassforest timber" },
                ["isekai:voxel/awning_window_west_grassforest"] = new[] { "Cửa sổ chống (mở về tây) · gỗ đồng cỏ", "Awning window (opens west) · grassforest timber" },
                ["isekai:voxel/awning_window_west_grassforest_open"] = new[] { "Cửa sổ chống (mở về tây) (mở) · gỗ đồng cỏ", "Awning window (opens west) (open) · grassforest timber" },
                ["isekai:voxel/drop_window_west_grassforest"] = new[] { "Cửa sổ sập (mở về tây) · gỗ đồng cỏ", "Drop window (opens west) · grassforest timber" },
                ["isekai:voxel/drop_window_west_grassforest_open"] = new[] { "Cửa sổ sập (mở về tây) (mở) · gỗ đồng cỏ", "Drop window (opens west) (open) · grassforest timber" },
                ["isekai:voxel/glass_door_side_savannah"] = new[] { "Cửa kính hông · gỗ xavan", "Side glass door · savannah timber" },
                ["isekai:voxel/glass_door_side_savannah_open"] = new[] { "Cửa kính hông (mở) · gỗ xavan", "Side glass door (open) · savannah timber" },
                ["isekai:voxel/fence_gate_side_savannah"] = new[] { "Cửa rào hông · gỗ xavan", "Side fence gate · savannah timber" },
                ["isekai:voxel/fence_gate_side_savannah_open"] = new[] { "Cửa rào hông (mở) · gỗ xavan", "Side fence gate (open) · savannah timber" },
                ["isekai:voxel/sliding_window_savannah"] = new[] { "Cửa sổ kéo · gỗ xavan", "Sliding window · savannah timber" },
                ["isekai:voxel/sliding_window_savannah_open"] = new[] { "Cửa sổ kéo (mở) · gỗ xavan", "Sliding window (open) · savannah timber" },
                ["isekai:voxel/sliding_window_side_savannah"] = new[] { "Cửa sổ kéo hông · gỗ xavan", "Side sliding window · savannah timber" },
                ["isekai:voxel/sliding_window_side_savannah_open"] = new[] { "Cửa sổ kéo hông (mở) · gỗ xavan", "Side sliding window (open) · savannah timber" },
                ["isekai:voxel/awning_window_north_savannah"] = new[] { "Cửa sổ chống (mở về bắc) · gỗ xavan", "Awning window (opens north) · savannah timber" },
                ["isekai:voxel/awning_window_north_savannah_open"] = new[] { "Cửa sổ chống (mở về bắc) (mở) · gỗ xavan", "Awning window (opens north) (open) · savannah timber" },
                ["isekai:voxel/drop_window_north_savannah"] = new[] { "Cửa sổ sập (mở về bắc) · gỗ xavan", "Drop window (opens north) · savannah timber" },
                ["isekai:voxel/drop_window_north_savannah_open"] = new[] { "Cửa sổ sập (mở về bắc) (mở) · gỗ xavan", "Drop window (opens north) (open) · savannah timber" },
                ["isekai:voxel/awning_window_east_savannah"] = new[] { "Cửa sổ chống (mở về đông) · gỗ xavan", "Awning window (opens east) · savannah timber" },
                ["isekai:voxel/awning_window_east_savannah_open"] = new[] { "Cửa sổ chống (mở về đông) (mở) · gỗ xavan", "Awning window (opens east) (open) · savannah timber" },
                ["isekai:voxel/drop_window_east_savannah"] = new[] { "Cửa sổ sập (mở về đông) · gỗ xavan", "Drop window (opens east) · savannah timber" },
                ["isekai:voxel/drop_window_east_savannah_open"] = new[] { "Cửa sổ sập (mở về đông) (mở) · gỗ xavan", "Drop window (opens east) (open) · savannah timber" },
                ["isekai:voxel/awning_window_south_savannah"] = new[] { "Cửa sổ chống (mở về nam) · gỗ xavan", "Awning window (opens south) · savannah timber" },
                ["isekai:voxel/awning_window_south_savannah_open"] = new[] { "Cửa sổ chống (mở về nam) (mở) · gỗ xavan", "Awning window (opens south) (open) · savannah timber" },
                ["isekai:voxel/drop_window_south_savannah"] = new[] { "Cửa sổ sập (mở về nam) · gỗ xavan", "Drop window (opens south) · savannah timber" },
                ["isekai:voxel/drop_window_south_savannah_open"] = new[] { "Cửa sổ sập (mở về nam) (mở) · gỗ xavan", "Drop window (opens south) (open) · savannah timber" },
                ["isekai:voxel/awning_window_west_savannah"] = new[] { "Cửa sổ chống (mở về tây) · gỗ xavan", "Awning window (opens west) · savannah timber" },
                ["isekai:voxel/awning_window_west_savannah_open"] = new[] { "Cửa sổ chống (mở về tây) (mở) · gỗ xavan", "Awning window (opens west) (open) · savannah timber" },
                ["isekai:voxel/drop_window_west_savannah"] = new[] { "Cửa sổ sập (mở về tây) · gỗ xavan", "Drop window (opens west) · savannah timber" },
                ["isekai:voxel/drop_window_west_savannah_open"] = new[] { "Cửa sổ sập (mở về tây) (mở) · gỗ xavan", "Drop window (opens west) (open) · savannah timber" },
                ["isekai:voxel/glass_door_side_snow"] = new[] { "Cửa kính hông · gỗ tuyết", "Side glass door · snow timber" },
                ["isekai:voxel/glass_door_side_snow_open"] = new[] { "Cửa kính hông (mở) · gỗ tuyết", "Side glass door (open) · snow timber" },
                ["isekai:voxel/fence_gate_side_snow"] = new[] { "Cửa rào hông · gỗ tuyết", "Side fence gate · snow timber" },
                ["isekai:voxel/fence_gate_side_snow_open"] = new[] { "Cửa rào hông (mở) · gỗ tuyết", "Side fence gate (open) · snow timber" },
                ["isekai:voxel/sliding_window_snow"] = new[] { "Cửa sổ kéo · gỗ tuyết", "Sliding window · snow timber" },
                ["isekai:voxel/sliding_window_snow_open"] = new[] { "Cửa sổ kéo (mở) · gỗ tuyết", "Sliding window (open) · snow timber" },
                ["isekai:voxel/sliding_window_side_snow"] = new[] { "Cửa sổ kéo hông · gỗ tuyết", "Side sliding window · snow timber" },
                ["isekai:voxel/sliding_window_side_snow_open"] = new[] { "Cửa sổ kéo hông (mở) · gỗ tuyết", "Side sliding window (open) · snow timber" },
                ["isekai:voxel/awning_window_north_snow"] = new[] { "Cửa sổ chống (mở về bắc) · gỗ tuyết", "Awning window (opens north) · snow timber" },
                ["isekai:voxel/awning_window_north_snow_open"] = new[] { "Cửa sổ chống (mở về bắc) (mở) · gỗ tuyết", "Awning window (opens north) (open) · snow timber" },
                ["isekai:voxel/drop_window_north_snow"] = new[] { "Cửa sổ sập (mở về bắc) · gỗ tuyết", "Drop window (opens north) · snow timber" },
                ["isekai:voxel/drop_window_north_snow_open"] = new[] { "Cửa sổ sập (mở về bắc) (mở) · gỗ tuyết", "Drop window (opens north) (open) · snow timber" },
                ["isekai:voxel/awning_window_east_snow"] = new[] { "Cửa sổ chống (mở về đông) · gỗ tuyết", "Awning window (opens east) · snow timber" },
                ["isekai:voxel/awning_window_east_snow_open"] = new[] { "Cửa sổ chống (mở về đông) (mở) · gỗ tuyết", "Awning window (opens east) (open) · snow timber" },
                ["isekai:voxel/drop_window_east_snow"] = new[] { "Cửa sổ sập (mở về đông) · gỗ tuyết", "Drop window (opens east) · snow timber" },
                ["isekai:voxel/drop_window_east_snow_open"] = new[] { "Cửa sổ sập (mở về đông) (mở) · gỗ tuyết", "Drop window (opens east) (open) · snow timber" },
                ["isekai:voxel/awning_window_south_snow"] = new[] { "Cửa sổ chống (mở về nam) · gỗ tuyết", "Awning window (opens south) · snow timber" },
                ["isekai:voxel/awning_window_south_snow_open"] = new[] { "Cửa sổ chống (mở về nam) (mở) · gỗ tuyết", "Awning window (opens south) (open) · snow timber" },
                ["isekai:voxel/drop_window_south_snow"] = new[] { "Cửa sổ sập (mở về nam) · gỗ tuyết", "Drop window (opens south) · snow timber" },
                ["isekai:voxel/drop_window_south_snow_open"] = new[] { "Cửa sổ sập (mở về nam) (mở) · gỗ tuyết", "Drop window (opens south) (open) · snow timber" },
                ["isekai:voxel/awning_window_west_snow"] = new[] { "Cửa sổ chống (mở về tây) · gỗ tuyết", "Awning window (opens west) · snow timber" },
                ["isekai:voxel/awning_window_west_snow_open"] = new[] { "Cửa sổ chống (mở về tây) (mở) · gỗ tuyết", "Awning window (opens west) (open) · snow timber" },
                ["isekai:voxel/drop_window_west_snow"] = new[] { "Cửa sổ sập (mở về tây) · gỗ tuyết", "Drop window (opens west) · snow timber" },
                ["isekai:voxel/drop_window_west_snow_open"] = new[] { "Cửa sổ sập (mở về tây) (mở) · gỗ tuyết", "Drop window (opens west) (open) · snow timber" },
                ["isekai:voxel/glass_door_side_moss"] = new[] { "Cửa kính hông · gỗ rêu", "Side glass door · moss timber" },
                ["isekai:voxel/glass_door_side_moss_open"] = new[] { "Cửa kính hông (mở) · gỗ rêu", "Side glass door (open) · moss timber" },
                ["isekai:voxel/fence_gate_side_moss"] = new[] { "Cửa rào hông · gỗ rêu", "Side fence gate · moss timber" },
                ["isekai:voxel/fence_gate_side_moss_open"] = new[] { "Cửa rào hông (mở) · gỗ rêu", "Side fence gate (open) · moss timber" },
                ["isekai:voxel/sliding_window_moss"] = new[] { "Cửa sổ kéo · gỗ rêu", "Sliding window · moss timber" },
                ["isekai:voxel/sliding_window_moss_open"] = new[] { "Cửa sổ kéo (mở) · gỗ rêu", "Sliding window (open) · moss timber" },
                ["isekai:voxel/sliding_window_side_moss"] = new[] { "Cửa sổ kéo hông · gỗ rêu", "Side sliding window · moss timber" },
                ["isekai:voxel/sliding_window_side_moss_open"] = new[] { "Cửa sổ kéo hông (mở) · gỗ rêu", "Side sliding window (open) · moss timber" },
                ["isekai:voxel/awning_window_north_moss"] = new[] { "Cửa sổ chống (mở về bắc) · gỗ rêu", "Awning window (opens north) · moss timber" },
                ["isekai:voxel/awning_window_north_moss_open"] = new[] { "Cửa sổ chống (mở về bắc) (mở) · gỗ rêu", "Awning window (opens north) (open) · moss timber" },
                ["isekai:voxel/drop_window_north_moss"] = new[] { "Cửa sổ sập (mở về bắc) · gỗ rêu", "Drop window (opens north) · moss timber" },
                ["isekai:voxel/drop_window_north_moss_open"] = new[] { "Cửa sổ sập (mở về bắc) (mở) · gỗ rêu", "Drop window (opens north) (open) · moss timber" },
                ["isekai:voxel/awning_window_east_moss"] = new[] { "Cửa sổ chống (mở về đông) · gỗ rêu", "Awning window (opens east) · moss timber" },
                ["isekai:voxel/awning_window_east_moss_open"] = new[] { "Cửa sổ chống (mở về đông) (mở) · gỗ rêu", "Awning window (opens east) (open) · moss timber" },
                ["isekai:voxel/drop_window_east_moss"] = new[] { "Cửa sổ sập (mở về đông) · gỗ rêu", "Drop window (opens east) · moss timber" },
                ["isekai:voxel/drop_window_east_moss_open"] = new[] { "Cửa sổ sập (mở về đông) (mở) · gỗ rêu", "Drop window (opens east) (open) · moss timber" },
                ["isekai:voxel/awning_window_south_moss"] = new[] { "Cửa sổ chống (mở về nam) · gỗ rêu", "Awning window (opens south) · moss timber" },
                ["isekai:voxel/awning_window_south_moss_open"] = new[] { "Cửa sổ chống (mở về nam) (mở) · gỗ rêu", "Awning window (opens south) (open) · moss timber" },
                ["isekai:voxel/drop_window_south_moss"] = new[] { "Cửa sổ sập (mở về nam) · gỗ rêu", "Drop window (opens south) · moss timber" },
                ["isekai:voxel/drop_window_south_moss_open"] = new[] { "Cửa sổ sập (mở về nam) (mở) · gỗ rêu", "Drop window (opens south) (open) · moss timber" },
                ["isekai:voxel/awning_window_west_moss"] = new[] { "Cửa sổ chống (mở về tây) · gỗ rêu", "Awning window (opens west) · moss timber" },
                ["isekai:voxel/awning_window_west_moss_open"] = new[] { "Cửa sổ chống (mở về tây) (mở) · gỗ rêu", "Awning window (opens west) (open) · moss timber" },
                ["isekai:voxel/drop_window_west_moss"] = new[] { "Cửa sổ sập (mở về tây) · gỗ rêu", "Drop window (opens west) · moss timber" },
                ["isekai:voxel/drop_window_west_moss_open"] = new[] { "Cửa sổ sập (mở về tây) (mở) · gỗ rêu", "Drop window (opens west) (open) · moss timber" },
                ["isekai:voxel/glass_door_side_ancient"] = new[] { "Cửa kính hông · gỗ cổ thụ", "Side glass door · ancient timber" },
                ["isekai:voxel/glass_door_side_ancient_open"] = new[] { "Cửa kính hông (mở) · gỗ cổ thụ", "Side glass door (open) · ancient timber" },
                ["isekai:voxel/fence_gate_side_ancient"] = new[] { "Cửa rào hông · gỗ cổ thụ", "Side fence gate · ancient timber" },
                ["isekai:voxel/fence_gate_side_ancient_open"] = new[] { "Cửa rào hông (mở) · gỗ cổ thụ", "Side fence gate (open) · ancient timber" },
                ["isekai:voxel/sliding_window_ancient"] = new[] { "Cửa sổ kéo · gỗ cổ thụ", "Sliding window · ancient timber" },
                ["isekai:voxel/sliding_window_ancient_open"] = new[] { "Cửa sổ kéo (mở) · gỗ cổ thụ", "Sliding window (open) · ancient timber" },
                ["isekai:voxel/sliding_window_side_ancient"] = new[] { "Cửa sổ kéo hông · gỗ cổ thụ", "Side sliding window · ancient timber" },
                ["isekai:voxel/sliding_window_side_ancient_open"] = new[] { "Cửa sổ kéo hông (mở) · gỗ cổ thụ", "Side sliding window (open) · ancient timber" },
                ["isekai:voxel/awning_window_north_ancient"] = new[] { "Cửa sổ chống (mở về bắc) · gỗ cổ thụ", "Awning window (opens north) · ancient timber" },
                ["isekai:voxel/awning_window_north_ancient_open"] = new[] { "Cửa sổ chống (mở về bắc) (mở) · gỗ cổ thụ", "Awning window (opens north) (open) · ancient timber" },
                ["isekai:voxel/drop_window_north_ancient"] = new[] { "Cửa sổ sập (mở về bắc) · gỗ cổ thụ", "Drop window (opens north) · ancient timber" },
                ["isekai:voxel/drop_window_north_ancient_open"] = new[] { "Cửa sổ sập (mở về bắc) (mở) · gỗ cổ thụ", "Drop window (opens north) (open) · ancient timber" },
                ["isekai:voxel/awning_window_east_ancient"] = new[] { "Cửa sổ chống (mở về đông) · gỗ cổ thụ", "Awning window (opens east) · ancient timber" },
                ["isekai:voxel/awning_window_east_ancient_open"] = new[] { "Cửa sổ chống (mở về đông) (mở) · gỗ cổ thụ", "Awning window (opens east) (open) · ancient timber" },
                ["isekai:voxel/drop_window_east_ancient"] = new[] { "Cửa sổ sập (mở về đông) · gỗ cổ thụ", "Drop window (opens east) · ancient timber" },
                ["isekai:voxel/drop_window_east_ancient_open"] = new[] { "Cửa sổ sập (mở về đông) (mở) · gỗ cổ thụ", "Drop window (opens east) (open) · ancient timber" },
                ["isekai:voxel/awning_window_south_ancient"] = new[] { "Cửa sổ chống (mở về nam) · gỗ cổ thụ", "Awning window (opens south) · ancient timber" },
                ["isekai:voxel/awning_window_south_ancient_open"] = new[] { "Cửa sổ chống (mở về nam) (mở) · gỗ cổ thụ", "Awning window (opens south) (open) · ancient timber" },
                ["isekai:voxel/drop_window_south_ancient"] = new[] { "Cửa sổ sập (mở về nam) · gỗ cổ thụ", "Drop window (opens south) · ancient timber" },
                ["isekai:voxel/drop_window_south_ancient_open"] = new[] { "Cửa sổ sập (mở về nam) (mở) · gỗ cổ thụ", "Drop window (opens south) (open) · ancient timber" },
                ["isekai:voxel/awning_window_west_ancient"] = new[] { "Cửa sổ chống (mở về tây) · gỗ cổ thụ", "Awning window (opens west) · ancient timber" },
                ["isekai:voxel/awning_window_west_ancient_open"] = new[] { "Cửa sổ chống (mở về tây) (mở) · gỗ cổ thụ", "Awning window (opens west) (open) · ancient timber" },
                ["isekai:voxel/drop_window_west_ancient"] = new[] { "Cửa sổ sập (mở về tây) · gỗ cổ thụ", "Drop window (opens west) · ancient timber" },
                ["isekai:voxel/drop_window_west_ancient_open"] = new[] { "Cửa sổ sập (mở về tây) (mở) · gỗ cổ thụ", "Drop window (opens west) (open) · ancient timber" },
                ["isekai:voxel/glass_door_side_hqforest"] = new[] { "Cửa kính hông · gỗ rừng già", "Side glass door · hqforest timber" },
                ["isekai:voxel/glass_door_side_hqforest_open"] = new[] { "Cửa kính hông (mở) · gỗ rừng già", "Side glass door (open) · hqforest timber" },
                ["isekai:voxel/fence_gate_side_hqforest"] = new[] { "Cửa rào hông · gỗ rừng già", "Side fence gate · hqforest timber" },
                ["isekai:voxel/fence_gate_side_hqforest_open"] = new[] { "Cửa rào hông (mở) · gỗ rừng già", "Side fence gate (open) · hqforest timber" },
                ["isekai:voxel/sliding_window_hqforest"] = new[] { "Cửa sổ kéo · gỗ rừng già", "Sliding window · hqforest timber" },
                ["isekai:voxel/sliding_window_hqforest_open"] = new[] { "Cửa sổ kéo (mở) · gỗ rừng già", "Sliding window (open) · hqforest timber" },
                ["isekai:voxel/sliding_window_side_hqforest"] = new[] { "Cửa sổ kéo hông · gỗ rừng già", "Side sliding window · hqforest timber" },
                ["isekai:voxel/sliding_window_side_hqforest_open"] = new[] { "Cửa sổ kéo hông (mở) · gỗ rừng già", "Side sliding window (open) · hqforest timber" },
                ["isekai:voxel/awning_window_north_hqforest"] = new[] { "Cửa sổ chống (mở về bắc) · gỗ rừng già", "Awning window (opens north) · hqforest timber" },
                ["isekai:voxel/awning_window_north_hqforest_open"] = new[] { "Cửa sổ chống (mở về bắc) (mở) · gỗ rừng già", "Awning window (opens north) (open) · hqforest timber" },
                ["isekai:voxel/drop_window_north_hqforest"] = new[] { "Cửa sổ sập (mở về bắc) · gỗ rừng già", "Drop window (opens north) · hqforest timber" },
                ["isekai:voxel/drop_window_north_hqforest_open"] = new[] { "Cửa sổ sập (mở về bắc) (mở) · gỗ rừng già", "Drop window (opens north) (open) · hqforest timber" },
                ["isekai:voxel/awning_window_east_hqforest"] = new[] { "Cửa sổ chống (mở về đông) · gỗ rừng già", "Awning window (opens east) · hqforest timber" },
                ["isekai:voxel/awning_window_east_hqforest_open"] = new[] { "Cửa sổ chống (mở về đông) (mở) · gỗ rừng già", "Awning window (opens east) (open) · hqforest timber" },
                ["isekai:voxel/drop_window_east_hqforest"] = new[] { "Cửa sổ sập (mở về đông) · gỗ rừng già", "Drop window (opens east) · hqforest timber" },
                ["isekai:voxel/drop_window_east_hqforest_open"] = new[] { "Cửa sổ sập (mở về đông) (mở) · gỗ rừng già", "Drop window (opens east) (open) · hqforest timber" },
                ["isekai:voxel/awning_window_south_hqforest"] = new[] { "Cửa sổ chống (mở về nam) · gỗ rừng già", "Awning window (opens south) · hqforest timber" },
                ["isekai:voxel/awning_window_south_hqforest_open"] = new[] { "Cửa sổ chống (mở về nam) (mở) · gỗ rừng già", "Awning window (opens south) (open) · hqforest timber" },
                ["isekai:voxel/drop_window_south_hqforest"] = new[] { "Cửa sổ sập (mở về nam) · gỗ rừng già", "Drop window (opens south) · hqforest timber" },
                ["isekai:voxel/drop_window_south_hqforest_open"] = new[] { "Cửa sổ sập (mở về nam) (mở) · gỗ rừng già", "Drop window (opens south) (open) · hqforest timber" },
                ["isekai:voxel/awning_window_west_hqforest"] = new[] { "Cửa sổ chống (mở về tây) · gỗ rừng già", "Awning window (opens west) · hqforest timber" },
                ["isekai:voxel/awning_window_west_hqforest_open"] = new[] { "Cửa sổ chống (mở về tây) (mở) · gỗ rừng già", "Awning window (opens west) (open) · hqforest timber" },
                ["isekai:voxel/drop_window_west_hqforest"] = new[] { "Cửa sổ sập (mở về tây) · gỗ rừng già", "Drop window (opens west) · hqforest timber" },
                ["isekai:voxel/drop_window_west_hqforest_open"] = new[] { "Cửa sổ sập (mở về tây) (mở) · gỗ rừng già", "Drop window (opens west) (open) · hqforest timber" },
            };

        /// <summary>
        /// The runtime runs this constructor once, just before the first use of any static member
        /// of the class. It runs after the initializer for Names, so the dictionary already exists
        /// and already holds every literal entry when the loops below start. The four loops run in
        /// a fixed order: furniture, farm, rug, flora. When the same key appears in more than one
        /// source, the later loop decides the stored names, and flora outranks all the others. If
        /// any step throws, such as a null content table or a null key, the runtime raises a
        /// TypeInitializationException, and every later use of the class fails the same way.
        /// </summary>
        static IsekaiVoxelPresentationNames()
        {
            // Fold in the names owned by the content tables; these overwrite any entry above.

            foreach (IsekaiFurnitureContent.Piece piece in IsekaiFurnitureContent.Pieces)
            {
                // Each furniture piece is written under four keys, one for each orientation index
                // 0, 1, 2 and 3. The bound is fixed at four, so only those four indices are ever
                // passed to Voxel, whatever the piece itself defines. A piece whose orientations
                // come back as four distinct keys adds four entries that all carry the same pair
                // of names.
                for (int orientation = 0; orientation < 4; orientation++)
                {
                    // Voxel(orientation) produces the orientation's key, and its Value string is
                    // the dictionary key. The indexer adds a missing key and replaces an existing
                    // one. A literal entry with the same key therefore loses its names here, and
                    // two orientations that return the same key leave one entry. Each orientation
                    // gets a newly allocated array, so the four entries for a piece do not share
                    // one array instance. A null Value would make the indexer throw and fail the
                    // type initialization.
                    Names[piece.Voxel(orientation).Value] = new[] { piece.VietnameseName, piece.EnglishName };
                }
            }

            // Farm voxels are read after furniture. If a farm key matches a furniture orientation
            // key or a literal key, the farm names replace the earlier ones. An empty Voxels
            // sequence adds nothing and leaves the earlier entries as they are.
            foreach (IsekaiFarmContent.Voxel voxel in IsekaiFarmContent.Voxels)
            {
                // Unlike furniture, each farm voxel supplies exactly one key, taken from its Key
                // property's Value. One new entry, or one overwrite, is made per voxel. Whatever
                // strings the voxel holds for its names, null included, are stored as given,
                // because nothing here checks them.
                Names[voxel.Key.Value] = new[] { voxel.VietnameseName, voxel.EnglishName };
            }

            // Rugs come third. They overwrite any matching farm, furniture or literal entry, and
            // they are themselves overwritten only by the flora loop that follows.
            foreach (IsekaiRugContent.Piece rug in IsekaiRugContent.Pieces)
            {
                // Voxel is read here as a property with no orientation argument, so each rug
                // contributes exactly one key, where a furniture piece contributes four. The key
                // string again comes from Value and is matched ordinally. Two rugs that share a
                // key leave only the names of the one listed later in Pieces.
                Names[rug.Voxel.Value] = new[] { rug.VietnameseName, rug.EnglishName };
            }

            // Flora is folded in last, so its names are final for any key it shares with another
            // source. For example, if a key were both a literal entry and a plant key, the
            // dictionary would end up holding the plant's Vietnamese and English names.
            foreach (IsekaiFloraContent.Plant plant in IsekaiFloraContent.Plants)
            {
                // Each plant is written under its Key's Value string with a new { VietnameseName,
                // EnglishName } array. This is the last write for that key during type
                // initialization. As with the other tables, a repeated plant key keeps only the
                // names of the last plant in Plants that uses it.
                Names[plant.Key.Value] = new[] { plant.VietnameseName, plant.EnglishName };
            }
        }
    }
}
