/*
 * Builds a pathfinding showcase around the player once the voxel environment is ready. After a
 * one-second delay it places and digs voxels for raised floors with stairs, random walls, a
 * high-cost square, water and lava pits, a thin carpet collider and three rooms with doors of
 * growing size, then spawns path agents that target the player. Start waits for the environment's
 * OnInitialized event, a coroutine adds the delay, and Init runs each feature in its own try
 * block, spawning agents last. The build steps share the environment, the structure voxel type and
 * the ground height found by BuildTestStructures, and a fixed seed makes each run repeat the same
 * layout. At runtime Update lets the Button1 input shove the agent the camera is aimed at.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoxelPlay;

namespace VoxelPlayDemos {

    public class DemoNativePathFinding : MonoBehaviour {

        /// <summary>
        /// With spawnForbiddenAgents on, agents with index i where i % 5 == 4 start on the raised
        /// floors when structures exist, and those with i % 7 == 3 become fluid-forbidden. With 50
        /// agents, ten start raised and seven are forbidden (3, 10, 17, 24, 31, 38, 45).
        /// </summary>
        [Tooltip("Number of agents spawned around the player")]
        public int agentCount = 50;

        [Tooltip("Prefab instantiated for each agent; it must carry a VoxelPlayPathAgent component")]
        public GameObject agentPrefab;

        [Tooltip("Radius of the ring around the player where agents appear, in meters")]
        public float spawnRadius = 30f;

        [Tooltip("Paints a strip of high pathfinding cost voxels next to the spawn point")]
        public bool paintAvoidZone = true;

        /// <summary>
        /// The square spans x from +5 to +4+size and z from -size/2 to size/2-1, relative to the
        /// spawn; 12 gives x +5..+16 and z -6..+5.
        /// </summary>
        [Tooltip("Side length of the painted high cost zone, in voxels")]
        public int avoidZoneSize = 12;

        /// <summary>
        /// Copied into the cloned voxel definition's pathfindCost.
        /// </summary>
        [Tooltip("Walk cost of the painted zone voxels (agents route around it)")]
        public float avoidZoneCost = 8f;

        [Tooltip("Builds two raised floors connected by stairs plus random wall segments to exercise multi-level paths")]
        public bool buildTestStructures = true;

        /// <summary>
        /// Each wall gets up to twelve random positions; if all of them fall in excluded areas the
        /// wall is skipped, so fewer walls may appear.
        /// </summary>
        [Tooltip("Number of random wall segments placed around the spawn point")]
        public int wallCount = 6;

        [Tooltip("Digs a wadeable pond, a deep water pit agents route around and a lava strip they never enter, south of the spawn")]
        public bool buildFluidFeatures = true;

        [Tooltip("Lays a strip of ankle-high box colliders (carpets): agents cross them thanks to the collider step tolerance")]
        public bool buildCarpetStrip = true;

        [Tooltip("One in seven agents refuses to enter any fluid (FluidTraversal.Forbidden), tinted blue")]
        public bool spawnForbiddenAgents = true;

        [Tooltip("Builds three rooms north of the spawn with doors one, two and three voxels wide: each room only lets in the enemies that fit through its door")]
        public bool buildSizeRooms = true;

        [Tooltip("Number of medium enemies (two voxels wide and three tall), tinted orange")]
        public int mediumAgentCount = 3;

        [Tooltip("Number of giant enemies (three voxels wide and four tall), tinted red")]
        public int giantAgentCount = 2;

        [Tooltip("Floating labels naming each showcase zone")]
        public bool showFeatureLabels = true;

        /// <summary>
        /// Room layout in voxels relative to the floored spawn: three rooms six wide side by side
        /// from x+1 to x+19 and z+12 to z+18, with walls five tall. Labels sit two voxels in front
        /// of the door wall.
        /// </summary>
        const int ROOMS_MIN_X = 1;
        const int ROOMS_MIN_Z = 12;
        const int ROOM_SIZE = 6;
        const int ROOM_COUNT = 3;
        const int ROOM_WALL_HEIGHT = 5;
        const int ROOMS_MARGIN = 3;
        const int ROOM_LABEL_DISTANCE = 2;
        const int STAIRS_LABEL_X = -9;
        const int STAIRS_LABEL_Z = 6;
        const string STAIRS_LABEL = "NARROW STAIRS\ngiants cannot reach the top";
        static readonly string[] DOOR_LABELS = { "1 VOXEL DOOR\nsmall only", "2 VOXEL DOOR\nsmall and medium", "3 VOXEL DOOR\nall sizes" };
        /// <summary>
        /// Door openings are built 1x2, 2x3 and 3x4 voxels (width x height), so medium agents fit
        /// through the second and third doors and giants only through the third.
        /// </summary>
        const int MEDIUM_WIDTH = 2;
        const int MEDIUM_HEIGHT = 3;
        const int GIANT_WIDTH = 3;
        const int GIANT_HEIGHT = 4;
        /// <summary>
        /// Spawn offsets for the sized agents; BuildTestStructures also reuses 24 and 28 as plain
        /// layout offsets, so changing them moves floors and wall exclusion areas too.
        /// </summary>
        const int MEDIUM_SPAWN_X = 24;
        const int GIANT_SPAWN_X = 28;
        const int SIZED_SPAWN_Z = 12;
        const int SIZED_SPAWN_SPACING = 4;
        static readonly Color MEDIUM_TINT = new Color(0.95f, 0.5f, 0.15f);
        static readonly Color GIANT_TINT = new Color(0.8f, 0.12f, 0.1f);

        /// <summary>
        /// State shared by the build steps. env and player come from Start and Init, and
        /// structureVoxel and groundTop come from BuildTestStructures (BuildSizeRooms falls back to
        /// the default voxel). structuresBuilt gates raised-floor spawns and the stairs label, and
        /// the fluid definitions are looked up by BuildFluidFeatures.
        /// </summary>
        VoxelPlayEnvironment env;
        Transform player;
        VoxelDefinition structureVoxel;
        int groundTop;
        bool structuresBuilt;
        VoxelDefinition waterDef;
        VoxelDefinition lavaDef;

        [Tooltip("Left click shoves the capsule in front of the camera this many meters back")]
        public float pushDistance = 12f;

        /// <summary>
        /// Distance along the camera's forward axis; candidates closer than 0.3 m are also ignored.
        /// </summary>
        [Tooltip("Maximum reach of the shove")]
        public float pushRange = 5f;

        void Update() {
            // player stays null until Init succeeds, so no shove is tried before the demo is set
            // up.
            if (player == null || env == null || env.input == null) return;
            if (env.input.GetButtonDown(InputButtonNames.Button1)) {
                TryShove();
            }
        }

        /// <summary>
        /// Picks the agent nearest along the camera ray within pushRange whose center lies no more
        /// than 0.9 m off the ray, then applies horizontal knockback to it.
        /// </summary>
        void TryShove() {
            Camera cam = env.cameraMain != null ? env.cameraMain : Camera.main;
            if (cam == null) return;
            Vector3 dir = cam.transform.forward;
            Vector3 origin = cam.transform.position;
            VoxelPlayPathAgent target = null;
            float best = float.MaxValue;
            IReadOnlyList<VoxelPlayPathAgent> agents = VoxelPlayPathAgent.ActiveAgents;
            for (int i = 0; i < agents.Count; i++) {
                VoxelPlayPathAgent agent = agents[i];
                Vector3 toAgent = agent.transform.position - origin;
                float along = Vector3.Dot(toAgent, dir);
                // The along >= best test keeps the nearest candidate so far. For example, agents 2
                // m and 4 m ahead on the ray both pass the 0.9 m test, but only the 2 m one is
                // kept.
                if (along < 0.3f || along > pushRange || along >= best) continue;
                // Subtracting the projection onto the ray leaves the sideways offset, i.e. the
                // perpendicular distance from the ray.
                if ((toAgent - dir * along).magnitude > 0.9f) continue;
                target = agent;
                best = along;
            }
            if (target == null) return;
            // Dropping the vertical part keeps the shove on the ground plane. When looking almost
            // straight up or down, the flattened vector is near zero and no push happens.
            Vector3 push = dir;
            push.y = 0f;
            if (push.sqrMagnitude < 0.001f) return;
            push.Normalize();
            // From v² = 2·a·d: if knockback slows at knockbackDeceleration, this start speed comes
            // to rest after pushDistance meters. With a deceleration of 6 and a distance of 12,
            // speed = sqrt(144) = 12.
            float speed = Mathf.Sqrt(2f * target.knockbackDeceleration * pushDistance);
            target.AddKnockback(push * speed);
        }

        // Waits for the core to finish loading worlds and spawning the player
        void Start() {
            env = VoxelPlayEnvironment.instance;
            // Without an environment the demo stays idle, and Update does nothing because player
            // remains null.
            if (env == null) return;
            if (env.initialized) {
                InitializeGame();
            } else {
                env.OnInitialized += InitializeGame;
            }
        }

        void OnDestroy() {
            // Unsubscribing keeps the event from calling into a destroyed component.
            if (env != null) env.OnInitialized -= InitializeGame;
        }

        void InitializeGame() { StartCoroutine(InitAfterSpawnSettles()); }

        IEnumerator InitAfterSpawnSettles() {
            // The layout center is read in Init after this second passes, so it reflects where the
            // player is then.
            yield return new WaitForSeconds(1f);
            Init();
        }

        void Init() {
            // Prefers the character controller's transform and falls back to the main camera.
            player = env.characterController != null ? env.characterController.transform : null;
            if (player == null && Camera.main != null) player = Camera.main.transform;
            if (player == null || agentPrefab == null) {
                Debug.LogWarning("[Demo9] aborted: player=" + (player != null) + " agentPrefab=" + (agentPrefab != null));
                return;
            }
            // Captured once; every feature is laid out from this point or its floored coordinates.
            Vector3 center = player.position;
            // A fixed seed makes wall placement, spawn positions and agent settings repeat across
            // runs. Every Random call below draws from the same sequence, so reordering steps
            // changes the layout.
            UnityEngine.Random.InitState(1234);

            // Each feature runs in its own try block, so an exception is logged and later features
            // still build. BuildTestStructures comes first because it sets structureVoxel,
            // groundTop and structuresBuilt for later steps.
            if (buildTestStructures) {
                try { BuildTestStructures(center); structuresBuilt = true; } catch (System.Exception e) { Debug.LogException(e); }
            }
            if (paintAvoidZone) {
                try { PaintAvoidZone(center); } catch (System.Exception e) { Debug.LogException(e); }
            }
            if (buildFluidFeatures) {
                try { BuildFluidFeatures(center); } catch (System.Exception e) { Debug.LogException(e); }
            }
            if (buildCarpetStrip) {
                try { BuildCarpets(center); } catch (System.Exception e) { Debug.LogException(e); }
            }
            if (buildSizeRooms) {
                try { BuildSizeRooms(center); } catch (System.Exception e) { Debug.LogException(e); }
            }
            if (showFeatureLabels) {
                try { AddFeatureLabels(center); } catch (System.Exception e) { Debug.LogException(e); }
            }
            // Agents are spawned after every feature is placed, so their ground heights are
            // sampled from the finished terrain.
            try { SpawnAgents(center); } catch (System.Exception e) { Debug.LogException(e); }
        }

        void SpawnAgents(Vector3 center) {
            for (int i = 0; i < agentCount; i++) {
                Vector3 spawnPos;
                // Every fifth agent (i = 4, 9, 14, ...) starts raised. Even indices land over the
                // lower floor west of the spawn, odd ones over the northern floor, at groundTop +
                // 5: one voxel above the gt+4 walk level of the gt+3 slabs.
                if (structuresBuilt && i % 5 == 4) {
                    // These agents start on the raised floors
                    if ((i & 1) == 0) {
                        spawnPos = new Vector3(center.x - 23 + UnityEngine.Random.value * 7, groundTop + 5, center.z + 6 + UnityEngine.Random.value * 3.5f);
                    } else {
                        spawnPos = new Vector3(center.x - 13 + UnityEngine.Random.value * 4, groundTop + 5, center.z + 20.5f + UnityEngine.Random.value * 3);
                    }
                } else {
                    Vector2 p;
                    do {
                        // insideUnitCircle.normalized yields a unit direction, which the factor
                        // 0.4..1.0 of spawnRadius scales. The loop redraws while the point lies in
                        // a fluid zone or the room block.
                        p = (UnityEngine.Random.insideUnitCircle.normalized * (spawnRadius * (0.4f + UnityEngine.Random.value * 0.6f)));
                    } while (InFluidFeature(center.x + p.x, center.z + p.y) || InSizeRooms(center.x + p.x, center.z + p.y));
                    spawnPos = center + new Vector3(p.x, 0, p.y);
                    // Feet height plus one starts the agent just above the surface.
                    spawnPos.y = GroundFeetAt(spawnPos.x, spawnPos.z) + 1f;
                }
                GameObject agentObj = Instantiate(agentPrefab, spawnPos, Quaternion.identity);
                VoxelPlayPathAgent agent = agentObj.GetComponent<VoxelPlayPathAgent>();
                if (agent != null) {
                    agent.target = player;
                    // Randomized repath interval (0.5 to 0.9 s) and speed (3 to 4.5) spread
                    // replans and movement across agents.
                    agent.repathInterval = 0.5f + UnityEngine.Random.value * 0.4f;
                    agent.speed = 3f + UnityEngine.Random.value * 1.5f;
                    // Renderer.material creates a per-object material copy, so only this agent
                    // turns blue.
                    if (spawnForbiddenAgents && i % 7 == 3) {
                        agent.fluidTraversal = FluidTraversal.Forbidden;
                        Renderer rend = agentObj.GetComponentInChildren<Renderer>();
                        if (rend != null) rend.material.color = new Color(0.25f, 0.35f, 0.8f);
                    }
                }
            }
            SpawnSizedAgents(center);
        }

        void SpawnSizedAgents(Vector3 center) {
            // Medium agents form a column at x+24 and giants one at x+28, both starting at z+12
            // and spaced four voxels in z. For example, three mediums stand at z+12, +16 and +20.
            int cx = Mathf.FloorToInt(center.x);
            int cz = Mathf.FloorToInt(center.z);
            for (int m = 0; m < mediumAgentCount; m++) {
                SpawnSizedAgent(cx + MEDIUM_SPAWN_X, cz + SIZED_SPAWN_Z + m * SIZED_SPAWN_SPACING, MEDIUM_WIDTH, MEDIUM_HEIGHT, MEDIUM_TINT);
            }
            for (int g = 0; g < giantAgentCount; g++) {
                SpawnSizedAgent(cx + GIANT_SPAWN_X, cz + SIZED_SPAWN_Z + g * SIZED_SPAWN_SPACING, GIANT_WIDTH, GIANT_HEIGHT, GIANT_TINT);
            }
        }

        void SpawnSizedAgent(float x, float z, int width, int height, Color tint) {
            // Half the height serves both as the pivot offset above the feet and as the y scale.
            // For a medium agent (height 3), the pivot sits at feet + 1.5, and a mesh two units
            // tall, like Unity's capsule primitive, becomes three units tall.
            float center = height * 0.5f;
            Vector3 spawnPos = new Vector3(x, GroundFeetAt(x, z) + center, z);
            GameObject agentObj = Instantiate(agentPrefab, spawnPos, Quaternion.identity);
            agentObj.transform.localScale = new Vector3(width, center, width);
            VoxelPlayPathAgent agent = agentObj.GetComponent<VoxelPlayPathAgent>();
            if (agent == null) return;
            agent.target = player;
            agent.agentWidth = width;
            agent.agentHeight = height;
            agent.heightOffset = center;
            // A giant (width 3) triples separationRadius and adds 1 m to stoppingDistance; a
            // medium doubles it and adds 0.5 m.
            agent.separationRadius *= width;
            agent.stoppingDistance += (width - 1) * 0.5f;
            Renderer rend = agentObj.GetComponentInChildren<Renderer>();
            if (rend != null) rend.material.color = tint;
        }

        // Raised rooms with one door per room sized 1, 2 and 3 voxels wide
        void BuildSizeRooms(Vector3 center) {
            // Uses the ground-matching voxel when BuildTestStructures ran first, otherwise the
            // environment default; with neither, no rooms are built.
            if (structureVoxel == null) structureVoxel = env.defaultVoxel;
            if (structureVoxel == null) return;
            int rx0 = Mathf.FloorToInt(center.x) + ROOMS_MIN_X;
            int rz0 = Mathf.FloorToInt(center.z) + ROOMS_MIN_Z;
            int rx1 = rx0 + ROOM_SIZE * ROOM_COUNT;
            int rz1 = rz0 + ROOM_SIZE;
            // Walks the inclusive rectangle rx0..rx1 × rz0..rz1 (19 by 7 cells) and fills only its
            // edges: divider columns every six x, plus the front row rz0 and the back row rz1.
            for (int x = rx0; x <= rx1; x++) {
                for (int z = rz0; z <= rz1; z++) {
                    bool dividerColumn = (x - rx0) % ROOM_SIZE == 0;
                    bool edge = dividerColumn || z == rz0 || z == rz1;
                    if (!edge) continue;
                    // Each column reads its own ground height, so the walls follow uneven terrain.
                    int floor = GroundFeetAt(x + 0.5, z + 0.5);
                    // Doors exist only in the front row and never on a divider column. The divider
                    // test also keeps DoorHeightAt from seeing offset 18, where its room index
                    // would be 3.
                    int doorHeight = z == rz0 && !dividerColumn ? DoorHeightAt(x - rx0) : 0;
                    // The wall starts doorHeight voxels up and still tops out at floor + 4, so a
                    // door cell is a lintel over an opening doorHeight tall.
                    FillBox(x, z, x, z, floor + doorHeight, floor + ROOM_WALL_HEIGHT - 1);
                }
            }
        }

        static int DoorWidth(int room) { return room + 1; }

        /// <summary>
        /// Centers each door in its room: room 0 starts at offset 3 (width 1), room 1 at 9
        /// (covering 9 and 10) and room 2 at 14 (covering 14 to 16).
        /// </summary>
        static int DoorStart(int room) { return room * ROOM_SIZE + ROOM_SIZE / 2 - (DoorWidth(room) - 1) / 2; }

        // Wall height in voxels for a doorway cell, zero when the cell is not a doorway
        static int DoorHeightAt(int offsetX) {
            // The opening is one voxel taller than the door is wide: 2, 3 and 4 voxels for rooms
            // 0, 1 and 2. For example, offset 10 is in room 1, inside 9..10, and yields 3.
            int room = offsetX / ROOM_SIZE;
            int start = DoorStart(room);
            if (offsetX < start || offsetX >= start + DoorWidth(room)) return 0;
            return DoorWidth(room) + 1;
        }

        // True when a point falls inside one of the sized-door rooms (the agents never spawn there)
        bool InSizeRooms(double x, double z) {
            // The bounds are the room block x+1..x+19, z+12..z+18 widened by one voxel, measured
            // from the player's floored position, which at spawn time is the layout center.
            if (!buildSizeRooms || player == null) return false;
            double lx = x - System.Math.Floor(player.position.x);
            double lz = z - System.Math.Floor(player.position.z);
            return lx >= 0 && lx <= 20 && lz >= 11 && lz <= 19;
        }

        // True when a point falls inside one of the water or lava showcase cells (the agents never spawn there)
        bool InFluidFeature(double x, double z) {
            // Each rectangle is an area dug by BuildFluidZones widened by one voxel on every side.
            // For example, the pond is dug over x-8..x-1, z-14..z-9 and tested over x-9..0,
            // z-15..-8.
            if (!buildFluidFeatures || player == null) return false;
            double lx = x - System.Math.Floor(player.position.x);
            double lz = z - System.Math.Floor(player.position.z);
            if (lz >= -15 && lz <= -8 && lx >= -9 && lx <= 0) return true;   // shallow pond
            if (lz >= -19 && lz <= -10 && lx >= 2 && lx <= 12) return true;  // deep pit
            if (lz >= -23 && lz <= -18 && lx >= -4 && lx <= 4) return true;  // lava strip
            return false;
        }

        // Feet Y of the walkable top surface at a world position; ground level when no surface is found
        int GroundFeetAt(double x, double z) {
            // Starts the surface search four voxels above the terrain height. For example, terrain
            // height 20.3 probes from 24.3, and when no surface is found the result is floor(20.3)
            // - 1 = 19.
            float probeY = env.GetTerrainHeight(new Vector3((float)x, 0, (float)z), false) + 4f;
            float feetY;
            if (env.TryFindWalkSurfaceFeetY(x, z, probeY, out feetY)) return Mathf.FloorToInt(feetY);
            return Mathf.FloorToInt(env.GetTerrainHeight(new Vector3((float)x, 0, (float)z), false)) - 1;
        }

        // Raised floors and stairs beside the spawn point, plus random walls around it
        void BuildTestStructures(Vector3 center) {
            // All floor, stair and raised-spawn heights are relative to this one sample at x-12,
            // z+4, not to each column's own ground.
            groundTop = GroundFeetAt(center.x - 12, center.z + 4);
            // The voxel half a unit below the feet is the surface block, so structures take on the
            // ground's material; a missing type or an index of zero or less is replaced by the
            // default voxel.
            structureVoxel = env.GetVoxel(new Vector3d(center.x - 12, groundTop - 0.5d, center.z + 4), true, false).type;
            if (structureVoxel == null || structureVoxel.index <= 0) structureVoxel = env.defaultVoxel;
            if (structureVoxel == null) {
                Debug.LogWarning("[Demo9] no usable voxel definition for structures");
                return;
            }
            int cx = Mathf.FloorToInt(center.x);
            int cz = Mathf.FloorToInt(center.z);
            int gt = groundTop;
            // lower floor A with stairs up to floor B (y+4)
            FillBox(cx - MEDIUM_SPAWN_X, cz + 2, cx - 14, cz + 10, gt + 3, gt + 3);
            // The lower slab at gt+3 (walk level gt+4) spans x-24..x-14, z+2..z+10. These stairs
            // climb to it from the east in three steps at x-11, x-12 and x-13, of heights 1, 2 and
            // 3, two cells wide at z+5..z+6.
            BuildStairs(cx - 14, cz + 5, 1, 0, 2, gt, gt + 4);
            // Upper slab at gt+7 (walk level gt+8) over x-24..x-18, z+2..z+6, reached by the next
            // stairs that rise from the lower floor.
            FillBox(cx - MEDIUM_SPAWN_X, cz + 2, cx - 18, cz + 6, gt + 7, gt + 7);
            // stairs up to the top floor (y+8)
            BuildStairs(cx - 18, cz + 3, 1, 0, 2, gt + 4, gt + 8);
            // A two-wide walkway at gt+3 joins the lower floor (z up to +10) to the northern floor
            // at z+16..z+24. That floor has its own ground stairs at x-5..x-7 and a gt+7 platform
            // above it with westward stairs.
            FillBox(cx - 16, cz + 11, cx - 15, cz + 15, gt + 3, gt + 3);
            FillBox(cx - 18, cz + 16, cx - 8, cz + MEDIUM_SPAWN_X, gt + 3, gt + 3);
            BuildStairs(cx - 8, cz + 19, 1, 0, 2, gt, gt + 4);
            FillBox(cx - 14, cz + 18, cx - 9, cz + 22, gt + 7, gt + 7);
            BuildStairs(cx - 14, cz + 19, -1, 0, 2, gt + 4, gt + 8);
            // Two-wide bridges at gt+7 link the top floor to the northern platform, so every stair
            // and raised walkway here is two voxels wide.
            FillBox(cx - 22, cz + 7, cx - 21, cz + 18, gt + 7, gt + 7);
            FillBox(cx - 21, cz + 17, cx - 15, cz + 18, gt + 7, gt + 7);
            // random walls around the spawn, two voxels tall
            for (int i = 0; i < wallCount; i++) {
                int wallX = 0;
                int wallZ = 0;
                bool placed = false;
                for (int attempt = 0; attempt < 12 && !placed; attempt++) {
                    float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                    float dist = 8f + UnityEngine.Random.value * 16f;
                    wallX = cx + Mathf.RoundToInt(Mathf.Cos(angle) * dist);
                    wallZ = cz + Mathf.RoundToInt(Mathf.Sin(angle) * dist);
                    // keep the floors, the stairs and the size rooms clear of walls
                    bool nearFloors = wallX >= cx - GIANT_SPAWN_X && wallX <= cx - 5 && wallZ >= cz - 1 && wallZ <= cz + 27;
                    // The excluded rectangles, relative to the floored center, are: floors
                    // x-28..-5, z-1..+27; a block x+3..+19, z-8..+8 holding the avoid zone; a
                    // block x-16..+13, z-24..-2 holding the fluid zones; and the rooms x-2..+31,
                    // z+9..+21.
                    bool nearStairs = wallX >= cx + 3 && wallX <= cx + 19 && wallZ >= cz - 8 && wallZ <= cz + 8;
                    bool nearStairsB = wallZ <= cz - 2 && wallZ >= cz - MEDIUM_SPAWN_X && wallX >= cx - 16 && wallX <= cx + 13;
                    bool nearSizeRooms = wallZ >= cz + SIZED_SPAWN_Z - 3 && wallZ <= cz + SIZED_SPAWN_Z + ROOM_SIZE + 3 && wallX >= cx + ROOMS_MIN_X - 3 && wallX <= cx + GIANT_SPAWN_X + 3;
                    placed = !nearFloors && !nearStairs && !nearStairsB && !nearSizeRooms;
                }
                if (!placed) continue;
                // Range(0, 5) returns 0 to 4, and FillBox bounds are inclusive, so walls run 6 to
                // 10 voxels long and two tall, along x or z with even odds.
                int length = 5 + UnityEngine.Random.Range(0, 5);
                bool alongX = UnityEngine.Random.value < 0.5f;
                int floorY = GroundFeetAt(wallX, wallZ);
                if (alongX) FillBox(wallX, wallZ, wallX + length, wallZ, floorY, floorY + 1);
                else FillBox(wallX, wallZ, wallX, wallZ + length, floorY, floorY + 1);
            }
        }

        // Staircase filling the cells between a walkable edge and a target walkable level
        void BuildStairs(int edgeX, int edgeZ, int dx, int dz, int width, int baseWalkY, int targetWalkY) {
            // Uses one step fewer than the rise, because the last climb lands on the target slab.
            // Cells are laid from the far end back, so the tallest column sits next to the edge.
            // For example, base 0 and target 4 give three steps: height 1 at edge+3dx, height 2 at
            // edge+2dx and height 3 at edge+dx.
            int steps = targetWalkY - baseWalkY - 1;
            for (int s = 1; s <= steps; s++) {
                int sx = edgeX + dx * (steps - s + 1);
                int sz = edgeZ + dz * (steps - s + 1);
                for (int w = 0; w < width; w++) {
                    // Width spreads along the axis perpendicular to the climb direction.
                    int x = sx + (dz != 0 ? w : 0);
                    int z = sz + (dx != 0 ? w : 0);
                    FillBox(x, z, x, z, baseWalkY, baseWalkY + s - 1);
                }
            }
        }

        void FillBox(int x0, int z0, int x1, int z1, int y0, int y1) {
            // Bounds are inclusive on all three axes. Each voxel goes at its cell center (+0.5)
            // using structureVoxel, so callers must have set that field first.
            for (int x = x0; x <= x1; x++) {
                for (int z = z0; z <= z1; z++) {
                    for (int y = y0; y <= y1; y++) {
                        env.VoxelPlace(new Vector3d(x + 0.5d, y + 0.5d, z + 0.5d), structureVoxel, false, structureVoxel.tintColor, 1f, 0, true, true);
                    }
                }
            }
        }

        // Water pond to wade through, deep water pit to route around and lava strip to never enter
        void BuildFluidFeatures(Vector3 center) {
            // Looks up each definition by name first and loads from Resources only when the
            // environment lacks it.
            waterDef = FindDefinition("VoxelWater", "VoxelPlay/Defaults/Water/VoxelWater");
            lavaDef = FindDefinition("VoxelLava", "Worlds/Earth/Voxels/Other/Lava/VoxelLava");
            int cx = Mathf.FloorToInt(center.x);
            int cz = Mathf.FloorToInt(center.z);
            // make sure the destination chunk exists and was built before carving the fluids
            env.ChunkCheckArea(new Vector3d(cx + 1, center.y - 2f, cz - 15), new Vector3(2f, 1f, 2f), true);
            BuildFluidZones(center);
            // Starts the delayed check that digs the zones once more if the pond cell is empty.
            StartCoroutine(VerifyFluids(center));
        }

        // Digs the three showcase zones and fills them with their fluids
        void BuildFluidZones(Vector3 center) {
            int cx = Mathf.FloorToInt(center.x);
            int cz = Mathf.FloorToInt(center.z);
            if (waterDef != null) {
                // The pond is depth 1 over x-8..x-1, z-14..z-9, and the deep pit is depth 3 over
                // x+3..x+11, z-18..z-11. The lava strip below is depth 1 over x-3..x+3,
                // z-22..z-19.
                DigAndFill(cx - 8, cz - 14, cx - 1, cz - 9, 1, waterDef);
                DigAndFill(cx + 3, cz - 18, cx + 11, cz - 11, 3, waterDef);
            } else {
                Debug.LogWarning("[Demo9] water definition not found, pond skipped");
            }
            if (lavaDef != null) {
                DigAndFill(cx - 3, cz - 22, cx + 3, cz - 19, 1, lavaDef);
            } else {
                Debug.LogWarning("[Demo9] lava definition not found, lava strip skipped");
            }
        }

        // True when the shallow water cell still holds a fluid voxel
        bool FluidIntact(Vector3 center) {
            int cx = Mathf.FloorToInt(center.x);
            int cz = Mathf.FloorToInt(center.z);
            // Samples one pond column at x-4, z-11. When fluid voxels do not count as solid,
            // TopSolidY finds the voxel under the fluid, and the cell above it is the fluid cell;
            // water and lava both count as intact.
            int topY = TopSolidY(cx - 4 + 0.5, cz - 11 + 0.5);
            Voxel voxel = env.GetVoxel(new Vector3d(cx - 4 + 0.5, topY + 1 + 0.5, cz - 11 + 0.5), false, false);
            return voxel.type != null && (voxel.type.renderType == RenderType.Water || voxel.type.renderType == RenderType.Lava);
        }

        // Checks the fluids two seconds later and digs the zones again once if they are missing
        IEnumerator VerifyFluids(Vector3 center) {
            yield return new WaitForSeconds(2f);
            if (!FluidIntact(center)) {
                Debug.LogWarning("[Demo9] fluids missing after build, digging again");
                BuildFluidZones(center);
                yield return new WaitForSeconds(1f);
            }
            // This second check runs one second after the redo and only logs; there is no further
            // attempt.
            if (!FluidIntact(center)) {
                Debug.LogWarning("[Demo9] fluid zones could not be built");
            }
        }

        // Voxel definition by name, falling back to a resources load
        VoxelDefinition FindDefinition(string name, string resourcesPath) {
            VoxelDefinition def = env.GetVoxelDefinition(name);
            if (def == null) {
                def = Resources.Load<VoxelDefinition>(resourcesPath);
                // A definition loaded from Resources is registered with the environment before it
                // is placed.
                if (def != null) env.AddVoxelDefinition(def);
            }
            return def;
        }

        // Removes solid voxels over a rectangle and floods the first cells up to `depth` with the fluid
        void DigAndFill(int x0, int z0, int x1, int z1, int depth, VoxelDefinition fluid) {
            for (int x = x0; x <= x1; x++) {
                for (int z = z0; z <= z1; z++) {
                    // The top is measured once before any change; then the top depth cells are
                    // cleared and refilled from the bottom up. For example, depth 3 with top 10
                    // clears 10, 9 and 8 and places fluid at 8, 9 and 10, so the fluid surface
                    // sits where the ground top was.
                    int top = TopSolidY(x + 0.5d, z + 0.5d);
                    for (int y = 0; y < depth; y++) {
                        env.VoxelDestroy(new Vector3d(x + 0.5d, (top - y) + 0.5d, z + 0.5d), false);
                    }
                    for (int y = depth - 1; y >= 0; y--) {
                        env.VoxelPlace(new Vector3d(x + 0.5d, (top - y) + 0.5d, z + 0.5d), fluid, false, fluid.tintColor, 1f, 0, true, true);
                    }
                }
            }
        }

        // Top solid voxel Y of a column, searched downward from two voxels above the terrain height
        int TopSolidY(double x, double z) {
            // Scans ten cells down; a voxel counts when it has a type with a positive index and
            // isSolid. If none qualifies, the result is approxTop - 2, the floored terrain height.
            int approxTop = Mathf.FloorToInt(env.GetTerrainHeight(new Vector3((float)x, 0, (float)z), false)) + 2;
            for (int y = approxTop; y > approxTop - 10; y--) {
                Voxel v = env.GetVoxel(new Vector3d(x, y + 0.5d, z), true, false);
                VoxelDefinition t = v.type;
                if (t != null && t.index > 0 && t.isSolid) return y;
            }
            return approxTop - 2;
        }

        // Thin box collider with a procedural rug material west of the spawn
        void BuildCarpets(Vector3 center) {
            int cx = Mathf.FloorToInt(center.x);
            int cz = Mathf.FloorToInt(center.z);
            // Ground is sampled at the carpet's center cell. The cube's center is 0.05 above it,
            // so its 0.1 thickness rests on the ground and covers x-14..x-8, z-6.5..z-1.5, keeping
            // the BoxCollider that CreatePrimitive adds.
            int groundY = GroundFeetAt(cx - 11.5, cz - 4.5);
            GameObject carpet = GameObject.CreatePrimitive(PrimitiveType.Cube);
            carpet.name = "DemoCarpet";
            carpet.transform.position = new Vector3(cx - 11, groundY + 0.05f, cz - 4);
            carpet.transform.localScale = new Vector3(6f, 0.1f, 5f);
            // The material is replaced only when the URP Lit shader is found; otherwise the cube
            // keeps its default material.
            Shader urpLit = Shader.Find("Universal Render Pipeline/Lit");
            if (urpLit != null) {
                Material carpetMat = new Material(urpLit);
                carpetMat.mainTexture = MakeCarpetTexture();
                carpet.GetComponent<Renderer>().sharedMaterial = carpetMat;
            }
        }

        // Procedural rug texture: dark outer weave, red field, cream diamond ornaments and border lines
        Texture2D MakeCarpetTexture() {
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color field = new Color(0.42f, 0.18f, 0.14f);
            Color dark = new Color(0.2f, 0.09f, 0.08f);
            Color cream = new Color(0.88f, 0.78f, 0.52f);
            for (int v = 0; v < size; v++) {
                for (int u = 0; u < size; u++) {
                    Color c;
                    bool border = u < 14 || v < 14 || u >= size - 14 || v >= size - 14;
                    if (border) {
                        c = (u == 4 || v == 4 || u == size - 5 || v == size - 5 || u == 13 || v == 13 || u == size - 14 || v == size - 14) ? cream : dark;
                    } else {
                        // Adding size keeps u - v non-negative, so % and / behave the same on both
                        // diagonals. For example, u=20, v=20 gives (u-v+128) % 16 = 0, a cream
                        // line; u=21, v=20 gives 41/16 + 129/16 = 2 + 8 = 10, which is even, so
                        // red field.
                        int diamond = (u + v) % 16 == 0 || (u - v + size) % 16 == 0 ? 1 : 0;
                        if (diamond == 1) {
                            c = cream;
                        } else {
                            c = ((u + v) / 16 + (u - v + size) / 16) % 2 == 0 ? field : dark;
                        }
                    }
                    tex.SetPixel(u, v, c);
                }
            }
            // Apply uploads the SetPixel changes; without it the pixels are not sent to the GPU.
            tex.Apply();
            return tex;
        }

        // Floating text over each showcase zone, always facing the camera
        void AddFeatureLabels(Vector3 center) {
            int cx = Mathf.FloorToInt(center.x);
            int cz = Mathf.FloorToInt(center.z);
            if (buildFluidFeatures) {
                AddLabel(cx - 4.5f, cz - 11.5f, "SHALLOW WATER\nagents wade through");
                AddLabel(cx + 7f, cz - 14.5f, "DEEP WATER\nagents go around");
                AddLabel(cx + 0f, cz - 20.5f, "LAVA\nnever entered");
            }
            if (buildCarpetStrip) {
                AddLabel(cx - 11f, cz - 4f, "CARPET\nthin collider, walkable");
            }
            if (buildSizeRooms) {
                for (int room = 0; room < ROOM_COUNT; room++) {
                    // The label x is the door's center. Room 1's door covers offsets 9..10, so x =
                    // cx + 1 + 9 + 1 = cx + 11, the middle of cells cx+10 and cx+11; z sits two
                    // voxels in front of the door wall.
                    AddLabel(cx + ROOMS_MIN_X + DoorStart(room) + DoorWidth(room) * 0.5f, cz + ROOMS_MIN_Z - ROOM_LABEL_DISTANCE, DOOR_LABELS[room]);
                }
                // The stairs label is nested under buildSizeRooms and also needs structuresBuilt.
                if (structuresBuilt) AddLabel(cx + STAIRS_LABEL_X, cz + STAIRS_LABEL_Z, STAIRS_LABEL);
            }
            if (paintAvoidZone) {
                // cx + 5 + size/2 centers the label over the avoid zone's x span.
                AddLabel(cx + 5 + avoidZoneSize * 0.5f, cz, "HIGH COST ZONE\navoided when possible");
            }
        }

        // Text panel with a dark unlit backing plate slightly larger than the glyphs
        void AddLabel(float x, float z, string text) {
            int groundY = GroundFeetAt(x, z);
            GameObject labelObj = new GameObject("DemoLabel");
            // AddComponent<TextMesh> also brings a MeshRenderer, which is read below for the glyph
            // bounds.
            TextMesh tm = labelObj.AddComponent<TextMesh>();
            tm.text = text;
            tm.fontSize = 48;
            tm.characterSize = 0.09f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            labelObj.transform.position = new Vector3(x, groundY + 3.2f, z);
            labelObj.AddComponent<DemoLabelBillboard>();
            Bounds glyphBounds = labelObj.GetComponent<Renderer>().bounds;
            // If the bounds are still empty (0.1 or less), a 5 × 1.6 plate is used; otherwise the
            // plate adds 0.6 of width and 0.4 of height as margin.
            float w = glyphBounds.size.x > 0.1f ? glyphBounds.size.x + 0.6f : 5f;
            float h = glyphBounds.size.y > 0.1f ? glyphBounds.size.y + 0.4f : 1.6f;
            GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            plate.name = "LabelPlate";
            // Removing the collider keeps the plate from being a physical obstacle; Destroy takes
            // effect at the end of the frame.
            Destroy(plate.GetComponent<Collider>());
            plate.transform.SetParent(labelObj.transform, false);
            plate.transform.localScale = new Vector3(w, h, 0.02f);
            // As a child, the plate follows the label's rotation, and 0.06 along local z places it
            // just behind the text.
            plate.transform.localPosition = new Vector3(0f, 0f, 0.06f);
            Shader urpUnlit = Shader.Find("Universal Render Pipeline/Unlit");
            if (urpUnlit != null) {
                plate.GetComponent<Renderer>().sharedMaterial = new Material(urpUnlit) { color = new Color(0.07f, 0.07f, 0.1f) };
            }
        }

        void PaintAvoidZone(Vector3 center) {
            // Samples 6 m east of the spawn; the voxel half a unit under the feet gives the ground
            // type to clone.
            int groundY = GroundFeetAt(center.x + 6, center.z);
            Vector3d samplePos = new Vector3d(center.x + 6, groundY - 0.5d, center.z);
            VoxelDefinition baseDef = env.GetVoxel(samplePos, true, false).type;
            if (baseDef == null || baseDef.index <= 0) baseDef = env.defaultVoxel;
            if (baseDef == null) return;
            // The copy keeps the ground's look but carries its own pathfindCost and orange tint,
            // and it is registered with the environment before being placed.
            VoxelDefinition zoneDef = UnityEngine.Object.Instantiate<VoxelDefinition>(baseDef);
            zoneDef.name = "PathfindAvoidZone";
            zoneDef.pathfindCost = avoidZoneCost;
            zoneDef.tintColor = new Color(1f, 0.45f, 0.2f);
            env.AddVoxelDefinition(zoneDef);
            // square of high cost voxels east of the spawn
            int halfWidth = avoidZoneSize / 2;
            for (int x = 0; x < avoidZoneSize; x++) {
                for (int y = -halfWidth; y < halfWidth; y++) {
                    // Replaces the surface layer (feet - 0.5) with the costly type, so agents walk
                    // on it at the same height rather than climbing over a new block.
                    Vector3d pos = new Vector3d(center.x + 5 + x, groundY - 0.5d, center.z + y);
                    env.VoxelPlace(pos, zoneDef, false, zoneDef.tintColor, 1f, 0, true, true);
                }
            }
        }
    }

}
