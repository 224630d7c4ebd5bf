/*
 * Tracks a time budget against a raw tick counter and reports the remaining time as a TimeSpan
 * that never grows. The constructor turns the caller's budget into an absolute expiry reading on
 * the counter. That budget is capped at both the supplied maximum and 120 seconds. Remaining reads
 * the counter again and publishes the smaller of the new value and the last reported value through
 * a compare-and-swap loop, so all threads share one falling floor. CaptureSharedExpiry and
 * FromSharedExpiry move a deadline onto a second clock with its own frequency by converting
 * remaining time to and from an expiry reading on that clock.
 */
using System;
using System.Diagnostics;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Monotonic deadline: the reported remaining time never increases between queries
    /// and never exceeds the cap applied at creation.
    /// </summary>
    public sealed class NativeDeadline
    {
        /// <summary>
        /// Source of raw counter readings; _frequency is counter ticks per second and is always
        /// positive.
        /// </summary>
        private readonly Func<long> _timestamp;
        private readonly long _frequency;
        /// <summary>
        /// Absolute counter reading at which remaining time reaches zero; saturates at
        /// long.MaxValue instead of wrapping.
        /// </summary>
        private readonly long _expiresAt;
        /// <summary>
        /// Smallest remaining time reported so far, in TimeSpan ticks of 100 ns; read and lowered
        /// only through Interlocked calls.
        /// </summary>
        private long _lastRemainingTicks;

        /// <summary>
        /// Uses the Stopwatch counter, so any caller budget above 120 seconds is cut to 120
        /// seconds.
        /// </summary>
        public NativeDeadline(TimeSpan callerRemaining)
            : this(Stopwatch.GetTimestamp, Stopwatch.Frequency, callerRemaining, TimeSpan.FromSeconds(120))
        {
        }

        public NativeDeadline(
            Func<long> timestamp,
            long frequency,
            TimeSpan callerRemaining,
            TimeSpan maximum)
        {
            _timestamp = timestamp ?? throw new ArgumentNullException(nameof(timestamp));
            if (frequency <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(frequency));
            }
            if (callerRemaining < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(callerRemaining));
            }
            if (maximum < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(maximum));
            }

            _frequency = frequency;
            // The expiry is anchored to this single reading, taken before the conversion below.
            long started = _timestamp();

            // Floor before clamping/storage, then overflow-check all computed expirations.
            // This path deliberately never rounds an expiry upward or wraps the signed timestamp domain.
            double ticks = Math.Floor(
                Math.Min(
                    callerRemaining.TotalSeconds,
                    Math.Min(maximum.TotalSeconds, 120d)) *
                frequency);
            // Example: 1.5 s at frequency 10,000,000 gives 15,000,000 counter ticks. A zero budget
            // or zero maximum gives 0, so the deadline starts already expired.
            if (ticks <= 0d)
            {
                _expiresAt = started;
            }
            else if (ticks >= long.MaxValue || started > long.MaxValue - ticks)
            {
                // Saturates when the counter is already close to its top, rather than overflowing
                // the addition.
                _expiresAt = long.MaxValue;
            }
            else
            {
                _expiresAt = started + (long)ticks;
            }

            // Seeds the floor with the full budget in TimeSpan ticks. For example, 15,000,000
            // counter ticks at 10 MHz becomes 15,000,000 TimeSpan ticks (1.5 s), and Remaining
            // never reports more than that.
            _lastRemainingTicks = Math.Max(
                0L,
                (long)Math.Min(TimeSpan.MaxValue.Ticks, Math.Floor(ticks * 10_000_000d / frequency)));
        }

        public TimeSpan Remaining
        {
            get
            {
                long now = _timestamp();
                // Decimal keeps the subtraction exact even when _expiresAt is long.MaxValue and
                // now is negative. Multiplying by 10,000,000 before dividing by the frequency
                // converts counter ticks into TimeSpan ticks without losing the fraction early.
                decimal remainingStopwatchTicks = ((decimal)_expiresAt - (decimal)now) *
                    10000000m / _frequency;
                // A past expiry clamps to zero, an out-of-range value clamps to TimeSpan.MaxValue,
                // and anything else is floored.
                long ticks = remainingStopwatchTicks <= 0m
                    ? 0L
                    : remainingStopwatchTicks >= TimeSpan.MaxValue.Ticks
                        ? TimeSpan.MaxValue.Ticks
                        : (long)Math.Floor(remainingStopwatchTicks);
                long previous;
                // If the fresh value is not below the published floor, the floor is returned.
                // Otherwise the loop tries to swap the fresh value in, and it retries if another
                // thread changed the floor first, so no caller ever sees an increase.
                do
                {
                    previous = System.Threading.Interlocked.Read(ref _lastRemainingTicks);
                    if (ticks >= previous)
                    {
                        return TimeSpan.FromTicks(previous);
                    }
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref _lastRemainingTicks, ticks, previous) != previous);
                return TimeSpan.FromTicks(ticks);
            }
        }

        /// <summary>
        /// Because the floor only falls, once this returns true it stays true.
        /// </summary>
        public bool IsExpired => Remaining == TimeSpan.Zero;

        /// <summary>
        /// Converts the remaining time into an expiry reading of another clock domain.
        /// The remaining ticks are floored before the expiry is computed.
        /// </summary>
        public long CaptureSharedExpiry(Func<long> sharedTimestamp, long sharedFrequency)
        {
            if (sharedTimestamp == null)
            {
                throw new ArgumentNullException(nameof(sharedTimestamp));
            }
            if (sharedFrequency <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(sharedFrequency));
            }

            // A negative reading from the other clock is rejected.
            long now = sharedTimestamp();
            if (now < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(sharedTimestamp));
            }

            // Example: 2 s remaining (20,000,000 TimeSpan ticks) at sharedFrequency 1,000 gives
            // 2,000 shared ticks, so the result is now + 2,000. Reading Remaining here also lowers
            // this deadline's own floor.
            decimal ticks = decimal.Floor(Remaining.Ticks * (decimal)sharedFrequency /
                10000000m);
            // Saturates at long.MaxValue instead of overflowing now + ticks.
            if (ticks >= long.MaxValue - now)
            {
                return long.MaxValue;
            }

            return now + (long)ticks;
        }

        /// <summary>
        /// Rebuilds a deadline on the shared clock from an expiry reading, such as one produced by
        /// CaptureSharedExpiry, capped at now plus the smaller of maximum and 120 seconds.
        /// </summary>
        public static NativeDeadline FromSharedExpiry(
            Func<long> sharedTimestamp,
            long sharedFrequency,
            long expiresAt,
            TimeSpan maximum)
        {
            if (sharedTimestamp == null)
            {
                throw new ArgumentNullException(nameof(sharedTimestamp));
            }
            if (sharedFrequency <= 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(sharedFrequency));
            }
            if (expiresAt < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(expiresAt));
            }
            if (maximum < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(maximum));
            }

            long now = sharedTimestamp();
            if (now < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(sharedTimestamp));
            }

            decimal maximumTicks = decimal.Floor(
                Math.Min(maximum.Ticks, TimeSpan.FromSeconds(120).Ticks) *
                (decimal)sharedFrequency / 10000000m);
            long cap = maximumTicks >= long.MaxValue - now ? long.MaxValue : now + (long)maximumTicks;
            long effectiveExpiry = Math.Min(expiresAt, cap);
            // An expiry at or before now yields a deadline that is already expired.
            long remainingStopwatchTicks = effectiveExpiry <= now
                ? 0L
                : (long)decimal.Floor(((decimal)effectiveExpiry - now) * 10000000m /
                    sharedFrequency);
            return new NativeDeadline(
                sharedTimestamp,
                sharedFrequency,
                effectiveExpiry,
                remainingStopwatchTicks);
        }

        /// <summary>
        /// Stores its values unchecked; FromSharedExpiry performs all validation before calling it.
        /// </summary>
        private NativeDeadline(
            Func<long> timestamp,
            long frequency,
            long expiresAt,
            long remainingTicks)
        {
            _timestamp = timestamp;
            _frequency = frequency;
            _expiresAt = expiresAt;
            _lastRemainingTicks = remainingTicks;
        }
    }
}
