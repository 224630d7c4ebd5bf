using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        #region Ward crystal travel
        /// <summary>
        /// A right-click on a ward crystal: in the kingdom any ward crystal takes the player home,
        /// and at home the guide stone by the village gate leads to the kingdom once the summoning
        /// has an outcome. Other crystals only ward their structure, so the click passes on.
        /// </summary>
        private bool TryUseKingdomWardCrystal(VoxelChunk chunk, int voxelIndex)
        {
            if (_activePack == null || !TryGetAddress(chunk, voxelIndex, out VoxelAddress address)
                || !_activePack.Content.TryResolve(IsekaiStructureBlueprints.WardCrystalVoxel, out ContentHandle crystal)
                || !crystal.IsValid || !VoxelCallers.TryRead(address, out VoxelValue found)
                || found != new VoxelValue(crystal)) return false;
            ContentKey portal;
            if (ActiveDimension == BuiltInWorldPackIds.FloatingIslandsDimension)
                portal = BuiltInWorldPackIds.SkyToGroundPortal;
            else if (ActiveDimension == BuiltInWorldPackIds.GroundDimension && _guideStonePlaced
                     && address == _guideStone && HasSummoningOutcome())
                portal = BuiltInWorldPackIds.GroundToSkyPortal;
            else return false;
            // A refused trip is reported as a portal refusal is, and the click stays used.
            if (!TryTravelFromPortalSource(portal, out string message))
            {
                _worldAudio?.PlayTravel(false);
                SetRejectedStatus(message);
                return true;
            }
            return CompleteAcceptedAction(_statusMessage);
        }

        /// <summary>
        /// Travels through <paramref name="portal"/> from its own source position: a summoning or a
        /// crystal is the portal's trigger wherever the player stands.
        /// </summary>
        private bool TryTravelFromPortalSource(ContentKey portal, out string failureReason)
        {
            AbilityVector? source = null;
            if (_activePack != null && _activePack.TryGetPortal(portal, out WorldPortalDefinition definition))
                source = new AbilityVector(definition.SourcePosition.X, definition.SourcePosition.Y, definition.SourcePosition.Z);
            return TryTriggerPortalTravel(portal, out failureReason, source);
        }
        #endregion

        #region Voxel lights
        /// <summary>
        /// Hands the Unity point light on <paramref name="host"/> to Voxel Play as a voxel light,
        /// the fixed, depth-clamped path that the packs' lamps take; <paramref name="scattering"/>
        /// widens or narrows its spread.
        /// </summary>
        internal static VoxelPlayLight AttachVoxelLight(GameObject host, float scattering = 1f)
        {
            VoxelPlayLight light = host.GetComponent<VoxelPlayLight>();
            if (light == null) light = host.AddComponent<VoxelPlayLight>();
            light.pointLight = host.GetComponent<Light>();
            light.lightScattering = scattering;
            return light;
        }
        #endregion

        #region Selected template (the preview's read-only view)
        /// <summary>
        /// The template keys (R, right-click) and the preview apply while the world is ready, a
        /// template authority is composed and no panel has captured the input.
        /// </summary>
        internal bool TemplateInputAvailable =>
            IsReady && _templateAuthority != null && _templatePolicy != null && _templateReadView != null
            && _inventory != null && controller != null
            && (_playerUi == null || !_playerUi.GameplayInputSuppressed);

        /// <summary>The template use of the item in the selected hotbar slot, if it is a template item.</summary>
        internal bool TryReadSelectedTemplate(out VoxelTemplateUseDefinition definition)
        {
            definition = null;
            if (_templatePolicy == null || _inventory == null) return false;
            ItemStack selected = _inventory.GetSlot(_inventory.SelectedHotbarSlot);
            return !selected.IsEmpty && _templatePolicy.Catalog.TryGet(selected.Item, out definition);
        }

        /// <summary>One quarter turn; the fourth turn comes back to 0.</summary>
        internal void RotateSelectedTemplate()
        {
            _templateTurns = (_templateTurns + 1) & 3;
        }

        /// <summary>
        /// The anchor is the cell above the top face under the crosshair, and it must lie within
        /// the template's placement range of the player (the authority checks the same distance).
        /// </summary>
        internal bool TryReadTemplateAnchor(VoxelTemplateUseDefinition definition, out VoxelAddress anchor)
        {
            anchor = default;
            if (definition == null || controller == null || environment == null) return false;
            VoxelHitInfo hit = controller.crosshairHitInfo;
            if (hit.chunk == null || Mathf.RoundToInt(hit.normal.y) != 1
                || !environment.GetVoxelIndex(hit.chunk, hit.voxelIndex, 0, 1, 0,
                    out VoxelChunk aboveChunk, out int aboveIndex)
                || !TryGetAddress(aboveChunk, aboveIndex, out anchor)) return false;
            double? distance = IxdeZaVoxelToolUse.DistanceSquared(environment, ResolveVoxelActorPosition(_actor), anchor);
            return distance is double value && !double.IsNaN(value) && value >= 0.0
                && value <= definition.Range * definition.Range;
        }

        /// <summary>
        /// The right-click of a held template item: places the template at the aimed anchor with
        /// the current turns. The item-use input and the voxel click may both offer one click, so
        /// it is handled at most once a frame. Other clicks pass on to the other uses.
        /// </summary>
        private bool TryUseSelectedTemplatePointerAction(IxdeZaVoxelPlacementInput.PointerAction action)
        {
            if (action != IxdeZaVoxelPlacementInput.PointerAction.Secondary || !TemplateInputAvailable
                || !TryReadSelectedTemplate(out VoxelTemplateUseDefinition definition)) return false;
            if (_templateInputFrame == Time.frameCount) return true;
            _templateInputFrame = Time.frameCount;
            if (!TryReadTemplateAnchor(definition, out VoxelAddress anchor))
            {
                SetRejectedStatus("Nhắm vào mặt trên của nền trong tầm đặt.");
                return true;
            }
            // A refusal after the commit has reported itself; an earlier one is reported here.
            if (!TryCommitSelectedTemplate(anchor, _templateTurns, out TemplatePlacementStatus preparation,
                    out OfflineTemplateCommitResult committed))
            {
                if (committed == null) SetRejectedStatus("Chưa đặt được công trình: " + preparation + ".");
                return true;
            }
            return CompleteAcceptedAction(_statusMessage);
        }

        /// <summary>Plans the template at the anchor with the current turns; nothing is written.</summary>
        internal VoxelTemplatePlanStatus ReadTemplatePreview(VoxelTemplateUseDefinition definition,
            VoxelAddress anchor, out VoxelTemplatePlan plan)
        {
            plan = null;
            if (definition == null || _templateReadView == null || _templatePolicy == null)
                return VoxelTemplatePlanStatus.Unavailable;
            return VoxelTemplatePlacement.TryPlan(_templateReadView, _templatePolicy.Layout,
                definition.Footprint, anchor, _templateTurns, out plan);
        }

        /// <summary>
        /// Whether the bag holds what the authority would charge: every planned material, plus one
        /// blueprint when the use consumes it. The creative actor is charged nothing.
        /// </summary>
        internal bool HasTemplateMaterials(VoxelTemplateUseDefinition definition, VoxelTemplatePlan plan)
        {
            if (definition == null || plan == null || _inventory == null) return false;
            if (_selectedGameplayMode == WorldGameplayMode.World) return true;
            var charge = new Dictionary<ContentHandle, int>();
            foreach (KeyValuePair<ContentHandle, int> material in plan.Materials)
                charge[material.Key] = material.Value;
            if (definition.ConsumeBlueprint)
            {
                if (!_content.TryResolve(definition.Item, out ContentHandle blueprint)) return false;
                charge[blueprint] = charge.TryGetValue(blueprint, out int uses) ? uses + 1 : 1;
            }
            foreach (KeyValuePair<ContentHandle, int> cost in charge)
                if (CountInBag(cost.Key) < cost.Value) return false;
            return true;
        }
        #endregion
    }
}
