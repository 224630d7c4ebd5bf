/*
 * Prepares the persistence-restart probe by finding a natural ore target and recording the outcome
 * in the report. RunPrepare tries three searches in turn, each only when the one before found
 * nothing, and stops early with a not-found status if all three fail. Otherwise it picks one
 * resource result, preferring crafting over basic, and waits up to three frames. It then sets the
 * status and route, and when the root's active pack field is set, it also fills the report details
 * with material-operation descriptions.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using FishNet.Object;
using FishNet.Transporting;
using VoxelPlay;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// This is a coroutine that writes its results into report instead of returning them. Every
        /// exit path sets report.Phase to Prepared, so a caller can wait for iteration to end and
        /// then read Status and Route.
        /// </summary>
        private static IEnumerator RunPrepare(
            IxdeZaOfflineCompositionRoot root,
            ProbeReport report,
            NaturalCraftingResourceSearchResult craftingResources,
            NaturalBasicResourceSearchResult basicResources)
        {
            NaturalOreTarget naturalOreTarget = default(NaturalOreTarget);
            naturalOreTarget = FirstExposedOreFromSaveFeet(root);

            if (!naturalOreTarget.Found)
            {
                // The second search is centered on the controller position. Its radius is the
                // recipe range raised to at least 64: a range of 0 becomes 1 and then 64, while a
                // range of 100 stays 100.
                bool anchorFound = IxdeZaProbeNaturalResourceSearch.TryFindNaturalNodeAnchor(root, root.Controller.transform.position, Math.Max(Math.Max(MaximumRecipeRangeCells(root), 1), 64), out VoxelAddress naturalNodeAnchor);
                naturalOreTarget = new NaturalOreTarget
                {
                    Found = anchorFound,
                    Anchor = naturalNodeAnchor,
                    OreState = null
                };
            }
            if (!naturalOreTarget.Found)
            {
                // The center is the root's position plus the player's feet. When the transform is
                // null, only the player's feet are used.
                Vector3 center = Vector3.zero;
                Transform rootTransform = root.transform;
                if (rootTransform != null) center += rootTransform.position;
                center += root.Controller.transform.position;
                naturalOreTarget = FirstExposedOreFromCenter(root, 36, 68, 512, center);
            }
            if (!naturalOreTarget.Found)
            {
                report.Phase = IxdeZaProbePhases.Prepared;
                report.Status = "natural-resource-not-found";
                // The route depends only on the startup-mode string. "server" and "client" each
                // get their own route, and any other value, including null, gets the discovery
                // route.
                report.Route = root.NetworkLaunch.SceneStartupMode == "server" ? "honest-clean-server-route" : root.NetworkLaunch.SceneStartupMode == "client" ? "authoritative-server-progress-association-required" : "discovery-no-resource-projection";
                yield break;
            }

            // Crafting results take precedence over basic ones, and when both are null an empty
            // result is used. resourceFound below tracks which arguments were non-null, not their
            // own Found flags.
            NaturalResourceSearchResult naturalResource = craftingResources != null ? craftingResources.ToNaturalResourceSearchResult() : basicResources != null ? basicResources.ToNaturalResourceSearchResult() : new NaturalResourceSearchResult();
            bool craftingResourceFound = craftingResources != null;
            bool basicResourceFound = basicResources != null;
            bool resourceFound = craftingResourceFound || basicResourceFound;
            bool directResourceFound = naturalResource.Found;
            bool deterministicOreFallback = naturalResource.Found && naturalResource.Route == "deterministic-server-planet-minable-ore-node-tuple";

            // Each yield return null pauses for one frame, so up to three frames can pass before
            // the status is written.
            if ((craftingResourceFound && craftingResources.Found) || (basicResourceFound && basicResources.Found))
            {
                yield return null;
            }

            if (directResourceFound && naturalResource.Found)
            {
                yield return null;
            }

            if (directResourceFound || resourceFound)
            {
                yield return null;
            }

            report.Phase = IxdeZaProbePhases.Prepared;
            // The direct-only case is checked first, then any supplied crafting or basic result,
            // and otherwise the node is pending. In the pending branch the deterministic route is
            // tested before the ore target's anchor.
            if (!resourceFound && directResourceFound)
            {
                report.Status = "natural-minable-nodes-confirmed-no-crafting-output";
                report.Route = "direct-server-planet-minable-before=" + naturalResource.InitialNodeState;
            }
            else if (resourceFound)
            {
                report.Status = "natural-minable-nodes-confirmed";
                report.Route = "direct-server-planet-minable-before=" + naturalResource.InitialNodeState;
            }
            else
            {
                report.Status = "natural-minable-node-pending";
                report.Route = deterministicOreFallback ? ("deterministic-server-planet-minable-ore-node-pending=" + naturalOreTarget.Anchor.ToString()) : naturalOreTarget.Found ? ("direct-server-planet-minable-ore-node-pending=" + naturalOreTarget.Anchor.ToString()) : root.NetworkLaunch.SceneStartupMode == "server" ? "honest-clean-server-route-no-resource" : root.NetworkLaunch.SceneStartupMode == "client" ? "authoritative-server-progress-association-required-no-resource" : "discovery-no-resource-projection";
            }
            // Details are written only when something was found and the private "_activePack"
            // field read from root is non-null. Otherwise Details keeps its previous value.
            if ((directResourceFound || resourceFound) && GetPrivateField<IxdeZa.Core.Content.ActiveWorldPackSet>(root, "_activePack") != null)
            {
                // Because ?? binds tighter than ?:, the empty-string fallback applies only to
                // naturalResource's key. The crafting and basic keys are used as they are.
                string nodeKeyForDiagnostics = resourceFound ? (craftingResourceFound ? craftingResources.InitialNodeStateKey : basicResources.InitialNodeStateKey) : naturalResource.InitialNodeStateKey ?? "";
                // Each description goes through SafeNaturalDetail, and a null result is replaced
                // with fixed "unavailable" text. A null for one entry leaves the other entries
                // unchanged.
                string direct = IxdeZaProbeBoundary.SafeNaturalDetail(() => DescribeMaterialOperations(root, "direct-mine nodeKey=" + nodeKeyForDiagnostics)) ?? "direct-mine nodeKey=" + nodeKeyForDiagnostics + "|unavailable";
                string furnace = IxdeZaProbeBoundary.SafeNaturalDetail(() => DescribeMaterialOperations(root, "craft-furnace nodeId=ixdeza.store.shop.processing.furnace")) ?? "unavailable";
                string planet = IxdeZaProbeBoundary.SafeNaturalDetail(() => DescribeMaterialOperations(root, "output-to-planet nodeId=ixdeza.planet.minable.")) ?? "unavailable";
                // Item uses the crafting material, else the basic item id, else the ore target's
                // id. Environment.NewLine separates the item, furnace and planet entries.
                report.Details = "persistence-restart-ready-prepared;resourceSource=" +
                    (resourceFound
                        ? (craftingResourceFound
                            ? "real-crafting-recipe-requirement; recipe=" + craftingResources.RecipeId
                            : "real-base-item-quest-delivery; item=" + basicResources.BasicItemId)
                        : deterministicOreFallback
                            ? ("deterministic-server-planet-ore; respawn=" + naturalOreTarget.Anchor.ToString())
                            : "direct-server-planet-ore") +
                    ";materialOperations;direct-mine=" + direct + ";" + Environment.NewLine +
                    "Item=" + (resourceFound ? (craftingResourceFound ? craftingResources.MaterialId : basicResources.BasicItemId) : naturalOreTarget.Id) + ";" + Environment.NewLine +
                    "craft-furnace=" + furnace + ";" + Environment.NewLine +
                    "output-to-planet=" + planet;
            }
        }
    }
}
