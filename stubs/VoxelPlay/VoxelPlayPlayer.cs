// Stand-in for Voxel Play's VoxelPlayPlayer: the player's life, the damage it takes and its hit range.
using UnityEngine;

namespace VoxelPlay {

    public partial class VoxelPlayPlayer : MonoBehaviour {
        public int totalLife = 20;
        public int life = 20;
        /// <summary>Farthest distance (world units) the player reaches to hit or build.</summary>
        public float hitRange = 5f;

        public float GetHitRange() {
            return hitRange;
        }

        /// <summary>Takes damage points off the player's life, not below zero.</summary>
        public void DamageToPlayer(int damagePoints) {
            if (damagePoints <= 0) return;
            life = life > damagePoints ? life - damagePoints : 0;
        }
    }
}
