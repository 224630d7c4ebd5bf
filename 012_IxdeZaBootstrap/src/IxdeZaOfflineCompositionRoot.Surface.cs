using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        /// <summary>The scene's voxel world and player controller (the serialized fields).</summary>
        public VoxelPlayEnvironment Environment => environment;
        public VoxelPlayFirstPersonController Controller => controller;

        /// <summary>True once a world is composed and playable; cleared on teardown.</summary>
        public bool IsReady { get; private set; }

        /// <summary>Generation of the last committed save of the running world.</summary>
        public ulong SaveGeneration { get; private set; }

        /// <summary>True when the running world was restored from a save rather than newly made.</summary>
        public bool HasRestoredSave { get; private set; }

        /// <summary>The dimension the player is in; default when no world session is open.</summary>
        public ContentKey ActiveDimension => _identitySession?.ActiveDimension ?? default;

        /// <summary>Quarter turns of the selected template (wraps at four).</summary>
        public int TemplateTurns => _templateTurns;

        internal RootVoxelCallerBinding VoxelCallers => _voxelCallers;

        /// <summary>A site without its own dimension stands on the floating islands (as its placement does).</summary>
        private static ContentKey StructureSiteDimension(IsekaiStructureSite site) =>
            site.Options.Dimension.IsValid ? site.Options.Dimension : BuiltInWorldPackIds.FloatingIslandsDimension;

        /// <summary>System line for the player: logged and shown on the HUD, urgent lines in red.</summary>
        private void AnnounceSystem(string line, bool urgent) => AnnounceSystemNow(line, urgent);

        private void AnnounceSystemNow(string line, bool urgent)
        {
            Debug.Log("IXDEZA_SYSTEM " + line);
            _playerUi?.ShowCombatCallout(line, urgent ? Color.red : Color.white);
        }
    }
}
