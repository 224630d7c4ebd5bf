/*
 * Turns a held input into paced repeats. The first held poll returns false, then true comes 0.4
 * after the press and every 0.4 after that: a press at 10.0 fires at 10.4 and 10.8. Releasing
 * resets the pacing and Repeated.
 */
namespace IxdeZa.Bootstrap
{
    /// <summary>Repeat policy for held Primary input so it does not fire every frame.</summary>
    public sealed class PrimaryHoldCadence
    {
        private bool _held;
        private double _next;
        public bool Repeated { get; private set; }

        public bool Poll(bool held, double now)
        {
            if (!held)
            {
                Reset();
                return false;
            }

            if (!_held)
            {
                _held = true;
                _next = now + 0.4;
                return false;
            }

            if (now < _next)
            {
                return false;
            }

            Repeated = true;
            _next = now + 0.4;
            return true;
        }

        public void Reset()
        {
            _held = Repeated = false;
            _next = 0;
        }
    }
}
