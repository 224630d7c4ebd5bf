/*
 * Decides whether authored tree inputs must be captured and, if so, validates the selected biomes
 * and the whole detail-producer inventory before handing off to the registry. If no registration
 * asks for a tree admission other than None, the result is null and the template is never loaded.
 * Otherwise each generator from the template or the extras must either declare its extra tree
 * models or be a type known to add none. The gathered models are passed on to the capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>Captures get-only tree inputs only when an accepted profile selects a non-native policy.</summary>
    internal static class IxdeZaAuthoredTreeInputs
    {
        internal static VoxelAuthoredTreeInputs CaptureIfRequired(
            VoxelAuthoredDesignProfile profile,
            VoxelPlay4WorldContentRegistry registry,
            Func<WorldDefinition> loadTemplate,
            IEnumerable<ContentKey> biomeKeys,
            ContentKey defaultBiomeKey,
            IEnumerable<ContentKey> surfacePriorityKeys,
            bool enableBiomeTinting,
            VoxelPlayTerrainGenerator terrainGenerator = null,
            IEnumerable<VoxelPlayDetailGenerator> extraDetails = null,
            IReadOnlyDictionary<VoxelPlayDetailGenerator, IReadOnlyList<ModelDefinition>> declaredAdditionalTreeProducers = null)
        {
            // Argument checks come after this return, so a null registry, template loader or biome
            // key set is accepted when no capture is needed.
            if (!HasNonNativeTreeAdmission(profile)) return null;
            if (registry == null) throw new ArgumentNullException("registry");
            if (loadTemplate == null) throw new ArgumentNullException("loadTemplate");
            if (biomeKeys == null) throw new ArgumentNullException("biomeKeys");
            // The keys are enumerated once. The array keeps their order and any duplicates for the
            // registry, while the set is used only for membership tests.
            var selectedKeys = new List<ContentKey>(biomeKeys).ToArray();
            var selected = new HashSet<ContentKey>(selectedKeys);
            foreach (var registration in profile.Registrations)
                foreach (var biome in registration.BiomeKeys)
                    if (!selected.Contains(biome)) throw new InvalidOperationException("Authored tree profile references a biome outside the selected preset.");
            var template = loadTemplate();
            if (template == null) throw new InvalidOperationException("Protected tree inputs require the explicit native world template.");
            // The set merges template and extra generators, so one listed in both is checked and
            // contributes its models only once. A null template list counts as empty.
            var producers = new HashSet<VoxelPlayDetailGenerator>(template.detailGenerators ?? Array.Empty<VoxelPlayDetailGenerator>());
            foreach (var extra in extraDetails ?? Array.Empty<VoxelPlayDetailGenerator>()) producers.Add(extra);
            var additionalModels = new List<ModelDefinition>();
            foreach (var producer in producers)
            {
                if (producer == null) throw new InvalidOperationException("Native producer inventory contains a missing detail generator.");
                IReadOnlyList<ModelDefinition> declaredModels;
                // Declared models are appended as given, so a model declared by two producers
                // appears twice in the list.
                if (declaredAdditionalTreeProducers != null && declaredAdditionalTreeProducers.TryGetValue(producer, out declaredModels))
                {
                    if (declaredModels == null) throw new ArgumentException("A declared producer requires an explicit model inventory.");
                    additionalModels.AddRange(declaredModels);
                }
                else if (!KnownWithoutAdditionalTrees(producer.GetType()))
                    throw new InvalidOperationException("Native detail producer has no declared tree inventory: " + producer.GetType().FullName);
            }
            // This is the reverse check: a null key, or a declaration for a generator that is
            // neither in the template nor among the extras, is rejected.
            if (declaredAdditionalTreeProducers != null)
                foreach (var declared in declaredAdditionalTreeProducers)
                    if (declared.Key == null || !producers.Contains(declared.Key)) throw new ArgumentException("Declared tree producer is outside the selected native inventory.");
            // An explicit terrain generator overrides the template's own.
            return registry.CaptureTreeInputs(template,
                terrainGenerator != null ? terrainGenerator : template.terrainGenerator,
                selectedKeys, defaultBiomeKey, surfacePriorityKeys, enableBiomeTinting, additionalModels);
        }

        private static bool HasNonNativeTreeAdmission(VoxelAuthoredDesignProfile profile)
        {
            if (profile == null) return false;
            foreach (var registration in profile.Registrations)
                if (registration.TreeAdmission
                    != VoxelAuthoredTreeAdmissionMode.None) return true;
            return false;
        }

        private static bool KnownWithoutAdditionalTrees(Type type)
        {
            // Types are compared exactly, so a subclass of one of these generators still needs a
            // declared inventory. The two demo generators are matched by assembly name and full
            // type name strings.
            if (type == typeof(CaveDefaultGenerator) || type == typeof(VillageDefaultGenerator) ||
                type == typeof(IsekaiLandmarkGenerator)) return true;
            return type.Assembly.GetName().Name == "VoxelPlay.Demos" &&
                (type.FullName == "VoxelPlay.IslandConnectorGenerator" || type.FullName == "VoxelPlay.CastleRuinsGenerator");
        }
    }
}
