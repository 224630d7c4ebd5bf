// Stand-in for UnityEngine.AI.NavMeshAgent: an agent that walks to its destination. There is no
// navigation mesh here: after each frame's scripts the agent moves straight toward the
// destination at its speed and stops stoppingDistance short of it.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();

        static NavMeshAgent()
        {
            EngineLoop.FrameRendering += MoveAgents;
        }

        public NavMeshAgent()
        {
            s_Agents.Add(this);
        }

        public float speed = 3.5f;
        public float stoppingDistance;
        bool m_HasDestination;
        public Vector3 destination { get; set; }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            m_HasDestination = true;
            return true;
        }

        static void MoveAgents()
        {
            s_Agents.RemoveAll(a => a == null);
            foreach (NavMeshAgent agent in s_Agents)
            {
                if (!agent.m_HasDestination || !agent.isActiveAndEnabled) continue;
                Transform t = agent.transform;
                Vector3 to = agent.destination - t.position;
                float reach = to.magnitude - agent.stoppingDistance;
                if (reach <= 0f) continue;
                t.position += to.normalized * Mathf.Min(reach, agent.speed * Time.deltaTime);
            }
        }
    }
}
