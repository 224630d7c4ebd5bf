using UnityEngine;
using UnityEngine.AI;
using VoxelPlay;

namespace VoxelPlayDemos
{
    /// <summary>
    /// Chases the player around the map using a NavMeshAgent
    /// </summary>
    public class FoeController : MonoBehaviour
    {
        NavMeshAgent agent;

        void Start()
        {
            // adds a navmesh agent for this game object (remember to configure navmesh with proper NavMeshObstacle configurations so the agent can work)
            agent = gameObject.AddComponent<NavMeshAgent>();
        }

        void Update()
        {
            // Random.value lies in 0 to 1, so about one frame in a hundred passes; at 60 fps the
            // destination refreshes roughly every 1.7 seconds.
            if (UnityEngine.Random.value > 0.99f)
            {
                agent.SetDestination(VoxelPlayEnvironment.instance.cameraMain.transform.position);
            }
        }
    }
}
