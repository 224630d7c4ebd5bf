using VoxelPlay;

namespace IxdeZa.Bootstrap
{

    /// <summary>
    /// Lets a simultaneous Build/Remove hold converge on one selected pointer gesture. When both presses start
    /// together neither wins; a suppressed button stays blocked until it is released.
    /// </summary>
    public sealed class PointerHoldArbitrator
    {
        /// <summary>
        /// Blocks persist across frames and clear only once that button is neither held nor
        /// clicked.
        /// </summary>
        bool _blockPrimaryUntilRelease, _blockSecondaryUntilRelease;
        public PointerHoldOwner Owner { get; private set; }
        public bool IsPrimaryBlockedUntilRelease { get { return _blockPrimaryUntilRelease; } }
        public bool IsSecondaryBlockedUntilRelease { get { return _blockSecondaryUntilRelease; } }

        public void Reset() { Owner = PointerHoldOwner.None; _blockPrimaryUntilRelease = _blockSecondaryUntilRelease = false; }

        public void Step(bool heldPrimary, bool heldSecondary, bool clickPrimary, bool clickSecondary,
            out bool allowPrimaryHold, out bool allowSecondaryHold, out bool allowPrimaryClick, out bool allowSecondaryClick)
        {
            // Everything is denied unless a branch below grants it.
            allowPrimaryHold = allowSecondaryHold = allowPrimaryClick = allowSecondaryClick = false;
            if (!heldPrimary && !clickPrimary) _blockPrimaryUntilRelease = false;
            if (!heldSecondary && !clickSecondary) _blockSecondaryUntilRelease = false;

            // A typed Build or Remove click is a foreground affirmation, not proof of a
            // concurrent physical hold on the other mouse button. Track that tap without
            // promoting that mouse to mode selection or redirecting this frame's destructive
            // click. A still-physical opposite hold remains suppressed until release.
            if (Owner == PointerHoldOwner.Secondary)
            {
                // While the owner keeps holding, any activity on the other button blocks that
                // button until it is released.
                if (heldSecondary) { if (heldPrimary || clickPrimary) _blockPrimaryUntilRelease = true; allowSecondaryHold = true; return; }
                Owner = PointerHoldOwner.None;
                // Once the owner releases, a still-active opposite button stays blocked, so it
                // cannot take over in the same frame.
                if (heldPrimary || clickPrimary) _blockPrimaryUntilRelease = true;
            }
            else if (Owner == PointerHoldOwner.Primary)
            {
                if (heldPrimary) { if (heldSecondary || clickSecondary) _blockSecondaryUntilRelease = true; allowPrimaryHold = true; return; }
                Owner = PointerHoldOwner.None;
                if (heldSecondary || clickSecondary) _blockSecondaryUntilRelease = true;
            }

            bool heldPrimaryCandidate = heldPrimary && !_blockPrimaryUntilRelease;
            bool heldSecondaryCandidate = heldSecondary && !_blockSecondaryUntilRelease;
            // Two fresh holds in the same frame both lose. Each stays blocked until it is
            // released.
            if (heldPrimaryCandidate && heldSecondaryCandidate)
            {
                _blockPrimaryUntilRelease = _blockSecondaryUntilRelease = true;
            }
            else if (heldSecondaryCandidate)
            {
                Owner = PointerHoldOwner.Secondary;
                if (heldPrimary || clickPrimary) _blockPrimaryUntilRelease = true;
                allowSecondaryHold = true;
            }
            else if (heldPrimaryCandidate)
            {
                Owner = PointerHoldOwner.Primary;
                if (heldSecondary || clickSecondary) _blockSecondaryUntilRelease = true;
                allowPrimaryHold = true;
            }
            else
            {
                // Clicks pass only when no hold is active, and are refused while the opposite
                // button is physically held.
                allowPrimaryClick = clickPrimary && !_blockPrimaryUntilRelease && !heldSecondary;
                allowSecondaryClick = clickSecondary && !_blockSecondaryUntilRelease && !heldPrimary;
            }
        }

        /// <summary>
        /// Suppresses an action when the other button owns the hold, this button is blocked, or the
        /// other button is physically held.
        /// </summary>
        public bool ShouldSuppressAction(bool isPrimary, bool heldPrimary, bool heldSecondary)
        {
            return isPrimary
                ? (Owner == PointerHoldOwner.Secondary || _blockPrimaryUntilRelease || heldSecondary)
                : (Owner == PointerHoldOwner.Primary || _blockSecondaryUntilRelease || heldPrimary);
        }
    }
}
