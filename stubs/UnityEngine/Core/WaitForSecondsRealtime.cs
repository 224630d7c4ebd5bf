// Stand-in for UnityEngine.WaitForSecondsRealtime (waits for unscaled time; here the frame clock's unscaled time).
namespace UnityEngine
{
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1d;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0d) m_WaitUntil = Time.unscaledTimeAsDouble + waitTime;
                if (Time.unscaledTimeAsDouble < m_WaitUntil) return true;
                m_WaitUntil = -1d;
                return false;
            }
        }

        public override void Reset() { m_WaitUntil = -1d; }
    }
}
