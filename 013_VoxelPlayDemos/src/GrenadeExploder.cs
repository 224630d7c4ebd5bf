/*
 * On its first collision, the object blasts voxels around its position through the Voxel Play
 * environment, plays an optional sound, emits a flame particle burst and then destroys itself.
 */
using VoxelPlay;
using UnityEngine;

namespace VoxelPlayDemos
{
    public class GrenadeExploder : MonoBehaviour
    {

        public AudioClip explosionSound;
        public int damageRadius = 5;
        public int damage = 100;
        [Range(0f, 1f)]
        public float debrisAmount = 0.5f;
        public float debrisForce = 9f;

        /// <summary>
        /// Destroy only takes effect at the end of the frame, so this flag stops later collisions
        /// from exploding twice.
        /// </summary>
        bool hasExploded;

        void OnCollisionEnter(Collision collision)
        {
            if (hasExploded)
                return;
            // This is set before the environment check, so a missing environment still stops any
            // retry.
            hasExploded = true;

            VoxelPlayEnvironment env = VoxelPlayEnvironment.instance;
            if (env == null)
                return;
            env.VoxelExplode(transform.position, damage, damageRadius, debrisAmount, debrisForce);

            if (explosionSound != null)
            {
                env.PlayDestructionSound(explosionSound, transform.position);
            }

            Gradient grad = new Gradient();
            // The flame colours shade from yellow to a pale red.
            grad.colorKeys = new GradientColorKey[] { new GradientColorKey(new Color(1, 1, 0f), 0f), new GradientColorKey(new Color(1f, 0.5f, 0.5f), 1f) };
            env.ParticleBurst(transform.position, ParticleBurstStyle.Flame, 50, 10, null, grad);

            Destroy(gameObject);
        }


    }



}
