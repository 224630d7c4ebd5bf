/*
 * Builds an invisible GameObject whose single capsule collider copies the root capsule of the
 * species' prefab from Resources. It then follows that actor's position from runtime snapshots.
 * `Create` returns the proxy inactive. Each successful `Synchronize` moves and activates it, and a
 * rejected snapshot deactivates it again.
 */
using UnityEngine;
using System;
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Simulation;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai
{
    /// <summary>Non-rendered authoritative collider shared by every presentation layout.</summary>
    public sealed class IsekaiCreatureCollisionProxy : MonoBehaviour
    {
        public EntityId Entity { get; private set; }
        public CapsuleCollider Body { get; private set; }

        public static IsekaiCreatureCollisionProxy Create(ContentKey species, EntityId entity, Transform parent)
        {
            if (!entity.IsValid) throw new ArgumentException("Collision proxy requires a stable entity identity.", nameof(entity));
            // Only these two species have a collision prefab path; any other species throws.
            string path = species == BuiltInWorldPackIds.ForestSpriteCreature ? "Worlds/Isekai/Creatures/ForestSprite" :
                species == BuiltInWorldPackIds.RoadMimicCreature ? "Worlds/Isekai/Creatures/RoadMimic" : null;
            if (path == null) throw new ArgumentException("No network collision prefab is registered for this species.", nameof(species));
            var source = Resources.Load<GameObject>(path); var sourceBody = source == null ? null : source.GetComponent<CapsuleCollider>();
            // The prefab hierarchy must contain exactly one collider, and it must be the enabled,
            // non-trigger capsule on the root.
            if (sourceBody == null || source.GetComponentsInChildren<Collider>(true).Length != 1 || sourceBody.isTrigger || !sourceBody.enabled)
                throw new InvalidOperationException("Network creature requires one enabled, solid root capsule: " + path);
            var proxy = new GameObject("Isekai creature collision " + entity.Value);
            // Kept inactive until the first accepted snapshot places it, so it takes no part in
            // physics before then.
            proxy.SetActive(false);
            proxy.transform.SetParent(parent, false);
            // The prefab's root scale is copied so the copied capsule has the same world size.
            proxy.transform.localScale = source.transform.localScale;
            proxy.transform.rotation = Quaternion.identity;
            proxy.layer = source.layer;
            var result = proxy.AddComponent<IsekaiCreatureCollisionProxy>();
            result.Entity = entity;
            // Only a collider is added, with no renderer, so nothing of the proxy is drawn.
            result.Body = proxy.AddComponent<CapsuleCollider>();
            result.Body.center = sourceBody.center;
            result.Body.radius = sourceBody.radius;
            result.Body.height = sourceBody.height;
            result.Body.direction = sourceBody.direction;
            result.Body.sharedMaterial = sourceBody.sharedMaterial;
            result.Body.contactOffset = sourceBody.contactOffset;
            return result;
        }

        public bool Synchronize(AbilityActorRuntimeSnapshot snapshot)
        {
            // Rejects a null snapshot, a snapshot for another actor, a non-finite position, or any
            // axis whose magnitude is 1,000,000 or more. Example: X = 1,000,000 is rejected, while
            // 999,999 passes.
            if (snapshot == null || snapshot.AbilityState.Actor != Entity || !snapshot.Position.IsFinite || Math.Abs(snapshot.Position.X) >= 1000000.0 ||
                Math.Abs(snapshot.Position.Y) >= 1000000.0 || Math.Abs(snapshot.Position.Z) >= 1000000.0)
            {
                // A rejected snapshot removes the collider from physics instead of leaving it at
                // its last position.
                gameObject.SetActive(false);
                return false;
            }
            // Double coordinates are cast to float for Unity, and the position is set before
            // activation.
            transform.position = new Vector3((float)snapshot.Position.X, (float)snapshot.Position.Y, (float)snapshot.Position.Z);
            gameObject.SetActive(true);
            return true;
        }
    }
}
