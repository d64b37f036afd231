// Stand-in for UnityEngine.WaitForSecondsRealtime: a coroutine waits this many seconds of unscaled time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_Until) return true;
                Reset();
                return false;
            }
        }

        public override void Reset() => m_Until = -1;
    }
}
