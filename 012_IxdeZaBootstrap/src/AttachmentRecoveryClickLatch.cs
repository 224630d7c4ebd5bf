/*
 * Latch armed with the frame of a press; it stays armed until Reset or until a fresh press on any
 * other frame, and Consume reports whether it is still armed.
 */
namespace IxdeZa.Bootstrap
{
    internal struct AttachmentRecoveryClickLatch
    {
        private bool _armed;
        private int _pressFrame;

        public void Arm(int frame)
        {
            _armed = true;
            _pressFrame = frame;
        }

        public void Reset() => _armed = false;

        public void ObservePress(bool freshPress, int frame)
        {
            if (freshPress && _armed && frame != _pressFrame) _armed = false;
        }

        public bool Consume(bool freshPress, int frame)
        {
            if (!_armed) return false;
            // A press on the arming frame does not disarm, so Consume can succeed in that same
            // frame.
            if (freshPress && frame != _pressFrame)
            {
                _armed = false;
                return false;
            }
            return true;
        }
    }
}
