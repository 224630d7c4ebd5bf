/*
 * Places the Isekai pack's non-player figures in kingdom towns and the royal citadel, and handles
 * using beds and containers along with the household save state. Spawning finds a recorded site
 * anchor and maps each blueprint anchor onto the world relative to the blueprint's "arrival"
 * anchor. AddFigure then loads a prefab (cached), dresses it, grounds it and adds it to _figures;
 * ClearFigures tears all of that down. Figures can stay hidden until FigureGroundReady reports
 * that their chunks are generated and nearby structure placement has settled. Furniture use reads
 * the voxel at an address, maps it to a furniture piece, and either opens the active dimension's
 * container bench or uses a bed, which sets the respawn anchor and, at night, sleeps until 8:00.
 */
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Persistence;
using IxdeZa.Core.Presentation;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot : MonoBehaviour, IHotbarView
    {
        /// <summary>
        /// Maps anchors onto the nearest recorded town gate: gate + (figure anchor − arrival
        /// anchor), raised one voxel. For example, arrival (10,0,5), figure anchor (14,2,3) and
        /// gate (100,30,200) give (104,33,198).
        /// </summary>
        void SpawnKingdomTownFigures(ContentKey dimension, Vector3 here)
        {
            // On failure it returns before touching _figuresCenter or _figuresTown, so the
            // previous town's values stay.
            if (!TryFindNearestKingdomTown(dimension, here, out var town, out var gate)
                || !town.Blueprint.TryGetAnchor("arrival", out var arrivalAnchor))
            {
                return;
            }

            // The festival hour is sampled once and kept, so the chosen figure set and later
            // checks agree on the same hour.
            _figuresFestival = FestivalHourNow;
            var added = 0;
            foreach (var (anchorName, placement) in IsekaiFigures.KingdomTown(town.Site, _figuresFestival))
            {
                // Figures whose anchor the blueprint lacks are skipped and are not counted in the
                // log.
                if (!town.Blueprint.TryGetAnchor(anchorName, out var figureAnchor))
                {
                    continue;
                }

                var position = gate + new Vector3(figureAnchor.X - arrivalAnchor.X,
                    figureAnchor.Y - arrivalAnchor.Y + 1, figureAnchor.Z - arrivalAnchor.Z);
                var route = new Vector3[placement.Route.Length];
                for (var step = 0; step < route.Length; step++)
                {
                    // Each waypoint is a horizontal offset from the figure's position (the route's
                    // y is ignored), snapped to a nearby cell a figure can stand in.
                    route[step] = NearestStandingSpot(position + new Vector3(placement.Route[step].x, 0f,
                        placement.Route[step].z));
                }

                // Blueprint yaw where set; stances hold their own heading.
                var seated = placement.Conduct == WorldFigureConduct.Still && placement.FacingDegrees == 0f;
                var figure = seated ? placement.WithFacing((float)figureAnchor.YawDegrees) : placement;
                AddFigure(figure, route);
                added++;
            }

            // GiveHomeWorkSpotsOnRecord compares this centre with the home village centre to tell
            // whether the live figures belong to that village.
            _figuresCenter = gate;
            _figuresTown = town.Site;
            Debug.Log("IXDEZA_FIGURES town site=" + town.Site + " count=" + added
                      + " festival=" + _figuresFestival);
        }

        /// <summary>
        /// Scans every known town but only considers those with a recorded site anchor in this
        /// dimension. Starting best at 120 means a town must be strictly closer than 120 by Flat
        /// distance, and "&gt;=" keeps the earlier town on a tie.
        /// </summary>
        bool TryFindNearestKingdomTown(ContentKey dimension, Vector3 here,
            out IsekaiKingdomTowns.Town nearest, out Vector3 gate)
        {
            nearest = null;
            gate = Vector3.zero;
            var best = 120f;
            foreach (var town in IsekaiKingdomTowns.Towns)
            {
                Vector3 anchor;
                if (!TryGetRecordedSiteAnchor(dimension, town.Site, out anchor))
                {
                    continue;
                }

                var distance = Flat(here - anchor);
                if (distance >= best)
                {
                    continue;
                }

                best = distance;
                nearest = town;
                gate = anchor;
            }

            return nearest != null;
        }

        /// <summary>
        /// Reports default while no figures exist, whatever _figuresTown still holds.
        /// </summary>
        public ContentKey FiguresTown => _figures.Count > 0 ? _figuresTown : default;

        /// <summary>
        /// Searches square rings of radius 0 to 4 around the floored cell. In each column it tries
        /// heights 0, +1, −1, up to ±3, and accepts a cell that is empty, has an empty cell above
        /// and has a solid voxel below (two-high clearance on a floor). If the world is not ready,
        /// or nothing in that 9×9×7 box qualifies, the spot is returned unchanged.
        /// </summary>
        Vector3 NearestStandingSpot(Vector3 spot)
        {
            if (environment == null || !environment.initialized)
            {
                return spot;
            }

            var cx = Mathf.FloorToInt(spot.x);
            var cy = Mathf.FloorToInt(spot.y);
            var cz = Mathf.FloorToInt(spot.z);
            // This order prefers the same level, then one step up before one step down, so figures
            // favour climbing over dropping.
            var ascent = new[] { 0, 1, -1, 2, -2, 3, -3 };
            for (var ring = 0; ring <= 4; ring++)
            {
                for (var dz = -ring; dz <= ring; dz++)
                {
                    for (var dx = -ring; dx <= ring; dx++)
                    {
                        // Only cells on the ring's edge (Chebyshev distance equal to ring) are
                        // tested, so each cell is visited once; ring 0 is the centre cell alone.
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) != ring)
                        {
                            continue;
                        }

                        foreach (var dy in ascent)
                        {
                            var at = new Vector3d(cx + dx + 0.5, cy + dy + 0.5, cz + dz + 0.5);
                            if (environment.IsEmptyAtPosition(at)
                                && environment.IsEmptyAtPosition(new Vector3d(at.x, at.y + 1.0, at.z))
                                && environment.IsVoxelAtPosition(new Vector3d(at.x, at.y - 1.0, at.z)))
                            {
                                // X and z come back as cell centres and y as the cell floor. For
                                // example, spot (10.7, 20.2, −3.4) with its own cell free gives
                                // (10.5, 20, −3.5).
                                return new Vector3((float)at.x, cy + dy, (float)at.z);
                            }
                        }
                    }
                }
            }

            return spot;
        }

        /// <summary>
        /// Takes the first GameObject under the character's Resources folder that is named
        /// "Character" and has a "Visual" child. Returns null when the character has no folder or
        /// nothing matches.
        /// </summary>
        public static GameObject LoadFigurePrefab(ContentKey character)
        {
            var folder = IsekaiFigures.ResourceFolder(character);
            if (folder == null)
            {
                return null;
            }

            foreach (var root in Resources.LoadAll<GameObject>(folder))
            {
                if (root.name == "Character" && root.transform.Find("Visual") != null)
                {
                    return root;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same arrival-relative mapping as town figures, but against the royal citadel
        /// blueprint and its recorded site. Route waypoints are not snapped here, except the first
        /// point of still figures.
        /// </summary>
        void AddCitadelFigures(ContentKey dimension)
        {
            var blueprint = IsekaiCitadelBlueprints.RoyalCitadel;
            if (!TryGetRecordedSiteAnchor(dimension, IsekaiCitadelBlueprints.RoyalCitadelSite, out var origin)
                || !blueprint.TryGetAnchor("arrival", out var arrivalAnchor))
            {
                return;
            }

            // Set as soon as the site and arrival anchor are found, even if no figure then loads;
            // only ClearFigures resets it.
            _citadelFiguresAdded = true;
            var added = 0;
            _figuresFestival = FestivalHourNow;
            foreach (var (anchorName, placement) in IsekaiFigures.RoyalCitadel(_figuresFestival))
            {
                if (!blueprint.TryGetAnchor(anchorName, out var anchor))
                {
                    continue;
                }

                var position = origin + new Vector3(anchor.X - arrivalAnchor.X,
                    anchor.Y - arrivalAnchor.Y + 1, anchor.Z - arrivalAnchor.Z);
                var route = new Vector3[placement.Route.Length];
                for (var step = 0; step < route.Length; step++)
                {
                    route[step] = position + new Vector3(placement.Route[step].x, 0f, placement.Route[step].z);
                }

                var fromOwnStand = anchorName.StartsWith("stall_", StringComparison.Ordinal)
                                   && placement.Route[0].x == 0f && placement.Route[0].z == 0f;
                // Still figures stand on route[0], so only that point is moved to a standing spot.
                if (placement.Conduct == WorldFigureConduct.Still)
                {
                    route[0] = NearestStandingSpot(route[0]);
                }

                // Unlike town figures, every still citadel figure takes the anchor's yaw, whatever
                // facing the placement carries.
                var figure = placement.Conduct == WorldFigureConduct.Still
                    ? placement.WithFacing((float)anchor.YawDegrees + (fromOwnStand ? MealCooldownSeconds : 0f))
                    : placement;
                AddFigure(figure, route);
                added++;
            }

            Debug.Log("IXDEZA_FIGURES citadel count=" + added);
        }

        /// <summary>
        /// Same search as LoadFigurePrefab, except the root must be named "Part".
        /// </summary>
        public static GameObject LoadHandItemPrefab(ContentKey item)
        {
            var folder = IsekaiHandItems.ResourceFolder(item);
            if (folder == null)
            {
                return null;
            }

            foreach (var root in Resources.LoadAll<GameObject>(folder))
            {
                if (root.name == "Part" && root.transform.Find("Visual") != null)
                {
                    return root;
                }
            }

            return null;
        }

        /// <summary>
        /// Figures with no valid main-hand item, or an item without a spec, stay empty-handed. The
        /// prefab cache stores null results too, so a missing item warns only once per run.
        /// </summary>
        void EquipFigure(IxdeZaFigure figure, WorldFigurePlacement placement)
        {
            var held = placement.Loadout.MainHand;
            if (!held.IsValid || !IsekaiHandItems.TryGet(held, out var spec))
            {
                return;
            }

            if (!_handItemPrefabs.TryGetValue(held, out var prefab))
            {
                prefab = LoadHandItemPrefab(held);
                _handItemPrefabs[held] = prefab;
                if (prefab == null)
                {
                    Debug.LogWarning("IXDEZA_FIGURES missing hand item " + held);
                }
            }

            if (prefab != null)
            {
                figure.Equip(prefab, spec);
            }
        }

        /// <summary>
        /// For each Sleep cell in the day schedule, the duty's X,Z is looked up as a home bed in
        /// the current village style. Cells whose site is not recorded yet are skipped.
        /// _bedSleepers counts sleepers per site across all figures, so the first sleeper takes the
        /// bed anchor itself.
        /// </summary>
        void GiveHomeBeds(IxdeZaFigure figure, WorldFigurePlacement placement, ContentKey dimension)
        {
            for (var cell = 0; cell < placement.Day.Count; cell++)
            {
                var duty = placement.Day[cell];
                if (duty.Task != WorldFigureTask.Sleep
                    || !IsekaiVillageBlueprints.TryGetHomeBed(duty.X, duty.Z, _homeVillageStyle,
                        out var site, out var anchor, out var yaw))
                {
                    continue;
                }

                if (!TryGetRecordedSiteAnchor(dimension, site, out var origin))
                {
                    continue;
                }

                // TryGetValue leaves 0 when the site is absent, so the first sleeper sees
                // alreadyLying 0.
                _bedSleepers.TryGetValue(site, out var alreadyLying);
                _bedSleepers[site] = alreadyLying + 1;
                var rest = origin + new Vector3(anchor.Item1, anchor.Item2, anchor.Item3);
                if (alreadyLying > 0)
                {
                    // A shared bed: each further sleeper lies one step aside, toward the
                    // site origin, and a little lower.
                    var footward = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
                    if (Vector3.Dot(footward, origin - rest) < 0f)
                    {
                        footward = -footward;
                    }
                    // For example, the second sleeper (alreadyLying 1) shifts 1 unit and drops
                    // 0.5, and the third shifts 2 units and drops 0.5.
                    rest += footward * (1f * alreadyLying)
                            + Vector3.down * 0.5f;
                }

                figure.SetRestSpot(cell, rest, yaw);
            }
        }

        /// <summary>
        /// Work and Stand cells are mapped via the duty's X,Z to a work building and cluster, then
        /// to a blueprint-local spot offset from the recorded site origin. A face angle from the
        /// figure table, when present, overrides the blueprint yaw. Cells whose site is not
        /// recorded yet are skipped, so a later call can fill them.
        /// </summary>
        void GiveHomeWorkSpots(IxdeZaFigure figure, WorldFigurePlacement placement, ContentKey dimension)
        {
            for (var cell = 0; cell < placement.Day.Count; cell++)
            {
                var duty = placement.Day[cell];
                if (duty.Task != WorldFigureTask.Work && duty.Task != WorldFigureTask.Stand)
                {
                    continue;
                }

                if (!IsekaiFigures.TryGetWorkBuilding(duty.X, duty.Z, out var building, out var cluster, out var faceAngle)
                    || !IsekaiVillageBlueprints.TryGetWorkSpot(building, _homeVillageStyle, cluster, out var site,
                        out var local, out var yaw) || !TryGetRecordedSiteAnchor(dimension, site, out var origin))
                {
                    continue;
                }

                figure.SetWorkSpot(cell, origin + new Vector3(local.Item1, local.Item2, local.Item3),
                    faceAngle ?? yaw);
            }
        }

        /// <summary>
        /// Reassigns work spots to the live figures only when they are the home village's figures
        /// in the ground dimension. That means they were spawned in this dimension and their centre
        /// lies within 0.5 of the home village centre. Any other figure set is left untouched.
        /// </summary>
        void GiveHomeWorkSpotsOnRecord(ContentKey dimension)
        {
            if (_figures.Count == 0 || dimension != BuiltInWorldPackIds.GroundDimension
                || _figuresDimension != dimension || !TryGetHomeVillageCenter(out var villageCenter)
                || Flat(_figuresCenter - villageCenter) > 0.5f)
            {
                return;
            }

            foreach (var figure in _figures)
            {
                if (figure != null && figure.Placement != null)
                {
                    GiveHomeWorkSpots(figure, figure.Placement, dimension);
                }
            }
        }

        /// <summary>
        /// Caches the (prefab, palette) pair by name in PartCache, but a cached entry with a null
        /// prefab is reloaded on every call. Without a break in the search, the last matching
        /// "Character" root wins. A null or empty name returns (null, null).
        /// </summary>
        public static (GameObject prefab, TextAsset paletteText) LoadPart(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return default;
            }

            if (PartCache.TryGetValue(name, out var cached) && cached.prefab != null)
            {
                return cached;
            }

            GameObject prefab = null;
            foreach (var root in Resources.LoadAll<GameObject>("IsekaiBlocky/" + name))
            {
                if (root.name == "Character" && root.transform.Find("Visual") != null)
                {
                    prefab = root;
                }
            }

            var loaded = (prefab, Resources.Load<TextAsset>("IsekaiBlocky/" + name + "/Palette"));
            PartCache[name] = loaded;
            return loaded;
        }

        /// <summary>
        /// Each uint is read as 0xRRGGBB: the byte casts keep the low eight bits, so &gt;&gt;16
        /// gives red, &gt;&gt;8 green and the low byte blue, and alpha is forced to 255. For
        /// example, 0x3A7FC0 gives (0x3A, 0x7F, 0xC0, 255).
        /// </summary>
        static Dictionary<string, Color32[]> Colours(IReadOnlyDictionary<string, uint[]> ramps)
        {
            var colours = new Dictionary<string, Color32[]>(StringComparer.Ordinal);
            foreach (var ramp in ramps)
            {
                var shades = new Color32[ramp.Value.Length];
                for (var shade = 0; shade < shades.Length; shade++)
                {
                    shades[shade] = new Color32((byte)(ramp.Value[shade] >> 16), (byte)(ramp.Value[shade] >> 8),
                        (byte)ramp.Value[shade], 255);
                }

                colours[ramp.Key] = shades;
            }

            return colours;
        }

        /// <summary>
        /// PaintBody is called even when the palette is missing. The result is true only when a
        /// palette was found and the hat step succeeded.
        /// </summary>
        public static bool DressPerson(IxdeZaCharacterParts parts, IsekaiPeople.Assembly assembly)
        {
            var body = LoadPart(assembly.Body).paletteText;
            parts.PaintBody(body, Colours(assembly.Ramps));
            var hatFitted = WearOwnHat(parts, assembly.Hat);
            return body != null && hatFitted;
        }

        /// <summary>
        /// Returns true when no hat was asked for, or when AdoptOwn succeeds for the named node. A
        /// name that matches no node leaves fitted false, while every other hat is still hidden.
        /// </summary>
        static bool WearOwnHat(IxdeZaCharacterParts parts, string hat)
        {
            // A swap clears any earlier hat first; a missing, nameless or unknown one must
            // still strip a hat worn earlier, or a headwear-page swap leaves nothing worn.
            var fitted = string.IsNullOrEmpty(hat);
            foreach (var node in IsekaiBlocky.HatNodes)
            {
                // Empty node names are skipped, so they are neither hidden nor matched.
                if (node.Length == 0)
                {
                    continue;
                }

                if (node == hat)
                {
                    fitted = parts.AdoptOwn("hat", node);
                }
                else
                {
                    parts.HideOwn(node);
                }
            }

            return fitted;
        }

        /// <summary>
        /// When the character and loadout have no head-wear fit, worn stays null. That strips every
        /// hat and counts as success, so the warning only fires for a named node that could not be
        /// adopted.
        /// </summary>
        void WearHeadWear(IxdeZaFigure figure, WorldFigurePlacement placement)
        {
            string worn = null;
            if (IsekaiHeadWear.TryGet(placement.Character, placement.Loadout.HeadWear, out var fit))
            {
                worn = fit.Node;
            }

            if (!WearOwnHat(figure.Parts, worn))
            {
                Debug.LogWarning("IXDEZA_FIGURES missing head wear " + worn + " on "
                                 + placement.Character);
            }
        }

        /// <summary>
        /// A person with valid DNA is built from a resolved assembly whose body comes through
        /// PartCache. Any other character uses _figurePrefabs, which also stores null results. With
        /// no prefab, nothing is created and null is returned. Dressing or head wear comes first,
        /// then grounding, equipping and the optional appear gate, before the figure joins
        /// _figures.
        /// </summary>
        IxdeZaFigure AddFigure(WorldFigurePlacement placement, Vector3[] route)
        {
            IsekaiPeople.Assembly person = null;
            GameObject prefab;
            if (placement.Dna.IsValid && IsekaiPeople.IsPerson(placement.Character))
            {
                // Wearing the festival outfit selects the festive look when the person's
                // appearance is resolved.
                var festive = placement.Loadout.Outfit == IsekaiPeople.FestivalOutfit;
                person = IsekaiPeople.Resolve(placement.Dna, IsekaiPeople.LookFor(placement.Character,
                    placement.Dna, festive));
                prefab = LoadPart(person.Body).prefab;
                if (prefab == null)
                {
                    Debug.LogWarning("IXDEZA_FIGURES missing body " + person.Body);
                }
            }
            else if (!_figurePrefabs.TryGetValue(placement.Character, out prefab))
            {
                prefab = LoadFigurePrefab(placement.Character);
                _figurePrefabs[placement.Character] = prefab;
                if (prefab == null)
                {
                    Debug.LogWarning("IXDEZA_FIGURES missing character " + placement.Character);
                }
            }

            if (prefab == null)
            {
                return null;
            }

            // Created lazily under this component; ClearFigures destroys the figures but keeps
            // this host.
            if (_figureHost == null)
            {
                _figureHost = new GameObject("IxdeZa Figures").transform;
                _figureHost.SetParent(transform, false);
            }

            var figure = IxdeZaFigure.Create(_figureHost, placement, route, prefab, FigureGround,
                environment, () => environment != null && HasDayClock ? environment.GetTimeOfDay() : 12f);
            if (person != null)
            {
                DressPerson(figure.Parts, person);
                figure.SetScale(person.Scale);
            }
            else
            {
                WearHeadWear(figure, placement);
            }

            figure.SnapToGround();
            EquipFigure(figure, placement);
            if (FigureAppearGateEnabled)
            {
                figure.GroundReady = FigureGroundReady;
                figure.HideUntilGrounded();
            }

            _figures.Add(figure);
            return figure;
        }

        // Till the voxel world has truly settled at this footfall the figure stays hidden.
        bool FigureGroundReady(Vector3 at)
        {
            if (environment == null || !environment.initialized)
            {
                return false;
            }

            // The chunks at and below the footfall must have finished generating.
            var below = environment.ChunkIsPopulated(new Vector3d(at.x, at.y + 0.5, at.z));
            // The samples sit 0.5 above and 1.5 below the foot height. For example, a foot at y
            // 32.0 samples 32.5 and 30.5, which lie in different 16-high chunks at that boundary,
            // so both must be populated.
            var beneath = environment.ChunkIsPopulated(new Vector3d(at.x, at.y - 1.5, at.z));
            if (!below || !beneath)
            {
                return false;
            }

            // While any structure of this dimension is still settling within three metres,
            // the figure waits: that ground decides where it appears.
            if (_structurePlacementJobs == null)
            {
                return true;
            }

            var dimension = (ContentKey?)ActiveDimension;
            foreach (var job in _structurePlacementJobs)
            {
                if (job.Finished)
                {
                    continue;
                }

                var siteDimension = StructureSiteDimension(job.Nominal);
                if (dimension == null || siteDimension != dimension.Value)
                {
                    continue; // another dimension's manifest, never this stage
                }

                // A job counts as settling until it is settled, has a chunk list and its cursor
                // has reached the last chunk. For example, 5 chunks with Cursor 3 is still
                // settling.
                var settling = !job.Settled || job.Chunks == null || job.Cursor < job.Chunks.Count - 1;
                if (settling && StructureFootprintDistance(job, at) <= 3f)
                {
                    return false;
                }
            }

            return true;
        }

        // The surface under a point, found by a short downward ray.
        Nullable<float> FigureGround(Vector3 near)
        {
            if (environment == null || !environment.initialized)
            {
                return null;
            }

            var origin = new Vector3d(near.x, near.y + 2.6, near.z);
            VoxelHitInfo hit = default;
            if (environment.RayCast(origin, Vector3.down, out hit, 24f, 3)
                && hit.normal.y > 0.5f && hit.point.y <= origin.y)
            {
                return (float)hit.point.y;
            }

            return null;
        }

        void ClearFigures()
        {
            // Talk is closed and its target cleared first, so no talk state refers to a figure
            // about to be destroyed.
            CloseTalk();
            _talkTarget = null;
            HideTalkHint();
            foreach (var figure in _figures)
            {
                if (figure != null) Destroy(figure.gameObject);
            }

            _figures.Clear();
            ClearFigureCombat();
            // Resetting sleeper counts lets the next spawn assign beds from the first sleeper
            // again. _figuresCenter, _figuresDimension and _figuresFestival are left as they were.
            _bedSleepers.Clear();
            _figureRetryAt = 0f;
            _figuresHall = false;
            _citadelFiguresAdded = false;
            _figuresTown = default;
        }

        public int ContainerCount
        {
            // Sums item counts over every dimension's bench, not just the active one.
            get { int total = 0; foreach (var bench in _containers.Values) total += bench.Count; return total; }
        }

        public RespawnAnchorSaveState RespawnAnchor => _respawnAnchor;

        public bool HasOpenContainer => _hasOpenContainer;

        public bool IsSleeping => _sleeping;

        /// <summary>
        /// Replaces all containers with the saved set, closing any open container first, and pushes
        /// the container sweep 12 real-time seconds into the future. The household is marked kept
        /// when the save held a container map (even an empty one) or a valid respawn anchor.
        /// </summary>
        void AdoptHousehold(Dictionary<ContentKey, WorkstationStore> containers, RespawnAnchorSaveState respawn)
        {
            CloseContainer();
            _containers.Clear();
            _containerMissing.Clear();
            _containerSweepAt = Time.realtimeSinceStartup + 12f;
            _respawnAnchor = respawn;
            _householdKept = containers != null || respawn.IsValid;
            if (containers != null)
            {
                foreach (var bench in containers)
                {
                    _containers.Add(bench.Key, bench.Value);
                }
            }

            if (_householdKept)
            {
                Debug.Log("IXDEZA_HOUSEHOLD restored containers=" + ContainerCount
                          + " respawn=" + (respawn.IsValid ? respawn.Dimension.Value : "none"));
            }
        }

        /// <summary>
        /// Household data is added only once something exists to keep. After the first capture,
        /// _householdKept stays true, so later saves keep writing it even if every container
        /// empties.
        /// </summary>
        AbilitySaveImage WithHouseholdCheckpoint(AbilitySaveImage image)
        {
            if (!_householdKept && ContainerCount == 0 && !_respawnAnchor.IsValid)
            {
                return image; // nothing persisted, nothing discovered
            }

            var household = HouseholdPersistence.Capture(_containers, _respawnAnchor, _content, _itemCatalog,
                new VoxelGridLayout(16));
            _householdKept = true;
            return image.WithHousehold(household);
        }

        /// <summary>
        /// Returns the active dimension's bench. A new one is created only when create is true and
        /// fewer than 16 benches exist, so with 16 present a new dimension gets null.
        /// </summary>
        WorkstationStore ActiveContainers(bool create)
        {
            var dimension = ActiveDimension;
            if (!dimension.IsValid || _content == null || !_content.TryResolve(dimension, out var handle)
                || _content.GetDeclaration(handle).Kind != (ContentKind)InventorySlotCount)
            {
                // Never an Overworld hamper: one bench per built dimension, refused beyond the cap.
                return null;
            }

            if (_containers.TryGetValue(dimension, out var bench))
            {
                return bench;
            }

            if (!create || _containers.Count >= 16)
            {
                return null;
            }

            bench = new WorkstationStore();
            _containers.Add(dimension, bench);
            return bench;
        }

        /// <summary>
        /// Returns false with default outputs when there is no content or the voxel cannot be read
        /// or is empty. Otherwise voxel is set even when the block turns out not to be furniture.
        /// </summary>
        bool TryReadFurniture(VoxelAddress address, out IsekaiFurnitureContent.Piece piece, out int turn,
            out ContentHandle voxel)
        {
            piece = default;
            turn = 0;
            voxel = default;
            if (_content == null || !VoxelCallers.TryRead(address, out var value) || value.IsEmpty)
            {
                return false;
            }

            voxel = value.Content;
            return IsekaiFurnitureContent.TryGetByVoxel(_content.GetDeclaration(value.Content).Key, out piece,
                out turn);
        }

        /// <summary>
        /// The local index packs x first, then z, then y within a 16³ chunk. For example, chunk
        /// (1,0,−1) with local 300 gives x=12, y=1, z=2, that is cell (28, 1, −14).
        /// </summary>
        static Vector3Int CellOf(VoxelAddress address)
        {
            var local = address.LocalIndex;
            return new Vector3Int(address.Chunk.X * 16 + local % 16,
                address.Chunk.Y * 16 + local / (16 * 16),
                address.Chunk.Z * 16 + (local / 16) % 16);
        }

        /// <summary>
        /// Works only while the IsekaiBlocky pack is selected. Beds go to UseBed and all other
        /// usable pieces to OpenContainer.
        /// </summary>
        bool TryUseFurniture(VoxelChunk chunk, int voxelIndex)
        {
            if (_selectedPack != IxdeZaBuiltInPack.IsekaiBlocky
                || !TryGetAddress(chunk, voxelIndex, out var address)
                || !TryReadFurniture(address, out var piece, out var turn, out var voxel))
            {
                return false; // hand comes up empty over anything that is not furniture
            }

            if (!piece.IsUsable)
            {
                return false;
            }

            // The hit sound is captured before acting and played at 0.7 volume only when the use
            // was handled.
            var hit = _blockAudio != null ? _blockAudio.CaptureHit(_backend, address) : default;
            var handled = piece.PieceKind == IsekaiFurnitureContent.Kind.Bed
                ? UseBed(address, piece, voxel)
                : OpenContainer(address, piece, voxel);
            if (handled)
            {
                _blockAudio?.Play(hit, 0.7f);
            }

            return handled;
        }

        /// <summary>
        /// Takes a world cell rather than a chunk index. Unlike TryUseFurniture, it checks no pack
        /// and plays no sound.
        /// </summary>
        public bool UseBedAt(Vector3Int cell)
        {
            var address = StructureWorldAddress(cell.x, cell.y, cell.z);
            return TryReadFurniture(address, out var piece, out _, out var voxel)
                   && piece.PieceKind == IsekaiFurnitureContent.Kind.Bed && UseBed(address, piece, voxel);
        }

        public bool OpenContainerAt(Vector3Int cell)
        {
            var address = StructureWorldAddress(cell.x, cell.y, cell.z);
            return TryReadFurniture(address, out var piece, out _, out var voxel)
                   && piece.IsContainer && OpenContainer(address, piece, voxel);
        }

        /// <summary>
        /// While already asleep, further uses report success and change nothing. Every use, by day
        /// or night, moves the respawn anchor to this bed's voxel in the active dimension. By day
        /// it returns the accepted-action result; at night it sleeps until 8:00 through Wake.
        /// </summary>
        bool UseBed(VoxelAddress address, IsekaiFurnitureContent.Piece piece, ContentHandle voxel)
        {
            void Wake()
            {
                _sleeping = false;
                if (HasDayClock)
                {
                    environment.SetTimeOfDay(8f, -1f);
                }

                _nightfallStartedAt = -1f;
                Debug.Log("IXDEZA_BED slept until morning hour="
                          + (HasDayClock ? environment.GetTimeOfDay().ToString("F1") : "none"));
                CompleteAcceptedAction("Một đêm yên giấc. Trời đã sáng.");
            }

            if (_sleeping)
            {
                return true; // already under the curtain
            }

            var dimension = ActiveDimension;
            if (!dimension.IsValid)
            {
                return false;
            }

            // The anchor is set before the night check, so a daytime use still records the respawn
            // point.
            _respawnAnchor = new RespawnAnchorSaveState(dimension, address, _content.GetDeclaration(voxel).Key);
            Debug.Log("IXDEZA_BED respawn set dimension=" + dimension + " cell=" + CellOf(address)
                      + " night=" + IsNight);
            if (!IsNight)
            {
                _playerUi?.ShowInteractionFeedback(BuiltInLocalizationKeys.SubmissionAccepted,
                    IxdeZaUiMessageSeverity.Info);
                // The anchor IS the effect: an accepted action, not a was-that-heard do-nothing.
                return CompleteAcceptedAction("Chỉ ngủ được vào ban đêm. Đã đặt điểm hồi sinh tại "
                                              + piece.VietnameseName.ToLowerInvariant() + " này.");
            }

            // _sleeping stays true until Wake runs, either after the sleep fade finishes or at
            // once when there is no player UI.
            _sleeping = true;
            _statusMessage = "Bạn nằm xuống ngủ… Đã đặt điểm hồi sinh tại giường này.";
            if (_playerUi != null)
            {
                _playerUi.PlaySleepFade("Một đêm yên giấc…", Wake);
            }
            else
            {
                Wake();
            }

            return true;
        }
    }
}
