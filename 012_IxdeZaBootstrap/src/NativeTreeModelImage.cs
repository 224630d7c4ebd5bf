/*
 * Holds a thread-bound image of tree model data (biomes, roles, models and a default binding)
 * together with a time allowance that its active operations check. NativeTreeModelAllowance keeps
 * an end timestamp in Stopwatch ticks that can only move earlier. RetireClock switches the
 * allowance to retirement-only, after which its active members throw. NativeTreeModelImage counts
 * ring dependents and one target loan, and can move its arrays and ticket into a receiver image.
 * It refuses disposal while a loan or dependent remains.
 */
using System;
using System.Diagnostics;
using Unity.Collections.LowLevel.Unsafe;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    internal sealed class NativeTreeModelAllowance
    {
        /// <summary>
        /// May be null until SetPortableDeadline assigns it, and RetireClock nulls it again;
        /// Check(true) dereferences it.
        /// </summary>
        private NativeDeadline _clock;
        private bool _retirementOnly;
        internal NativeDeadline Deadline
        {
            get
            {
                RequireActive();
                return _clock;
            }
        }
        internal long End { get; private set; }
        /// <summary>
        /// Captured at construction; every member except End compares against it, so the allowance
        /// works only on the creating thread.
        /// </summary>
        private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        internal NativeTreeModelAllowance(NativeDeadline deadline, long end) { _clock = deadline; End = end; }
        private void RequireActive()
        {
            if (_retirementOnly || _thread != System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Tree capture allowance is retirement-only/foreign-thread.");
        }
        internal void SetPortableDeadline(NativeDeadline clock, long end)
        {
            RequireActive();
            // A clock is assigned once: only while none is held, and the new one must be non-null.
            if ((object)_clock != null || (object)clock == null) throw new InvalidOperationException("Portable allowance was already assigned.");
            _clock = clock;
            End = end;
        }
        internal void RetireClock()
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Tree retirement belongs to its owner thread.");
            // After this, Deadline, Clamp, Check and SetPortableDeadline throw, while RetireClock
            // itself may be called again.
            _retirementOnly = true;
            _clock = null;
        }
        /// <summary>
        /// Only ever moves End earlier: with End 1000, Clamp(800) gives 800, and Clamp(1200) leaves
        /// 1000.
        /// </summary>
        internal void Clamp(long end) { RequireActive(); End = Math.Min(End, end); }
        internal void Check(bool callback = false)
        {
            RequireActive();
            // A callback check first narrows End to the clock's shared expiry; the >= test treats
            // reaching End exactly as expired.
            if (callback) End = Math.Min(End, _clock.CaptureSharedExpiry(Stopwatch.GetTimestamp, Stopwatch.Frequency));
            if (Stopwatch.GetTimestamp() >= End) throw new TimeoutException("Original tree model shared allowance expired.");
        }
    }

    internal sealed class NativeTreeModelImage : IDisposable
    {
        internal readonly NativeStorageBudget Budget;
        internal readonly FrozenContentRegistry Content;
        private readonly NativeTreeModelAllowance _allowance;
        internal NativeDeadline Deadline => _allowance.Deadline;
        internal long End => _allowance.End;
        internal readonly int PropertyCount, BitCount;
        internal NativeTreeDefaultValue DefaultBinding;
        internal Biome[] Biomes;
        internal Role[] Roles;
        internal Model[] Models;
        private IDisposable _ticket;
        /// <summary>
        /// These strides are the byte sizes of the bit and header structs, as reported by
        /// UnsafeUtility.SizeOf.
        /// </summary>
        internal int PortableBitStride => UnsafeUtility.SizeOf<NativeEffectiveModelInputs.TreeBit>();
        internal int TargetBitStride => UnsafeUtility.SizeOf<ModelBit>();
        internal int HeaderStride => UnsafeUtility.SizeOf<NativeEffectiveModelInputs.Header>();
        private bool _loan, _closed, _transferred;
        private NativeCurrentValueTransfer _receiver;
        /// <summary>
        /// Counts ring images that depend on this one: a transfer needs exactly 1, retirement needs
        /// 1 by default, and disposal needs 0.
        /// </summary>
        private int _ringDependents;

        internal void RetainRingImage()
        {
            Check(false);
            // Runs only on an active image, and the checked add throws on overflow.
            _ringDependents = checked(_ringDependents + 1);
        }

        internal void AddTransferredRingImage()
        {
            // Unlike RetainRingImage, this has no Check and an unchecked add, so it also counts on
            // a transferred or expired image.
            _ringDependents += 1;
        }

        internal void ReleaseRingImage()
        {
            if (_ringDependents <= 0) throw new InvalidOperationException("Tree model image dependency underflow.");
            _ringDependents -= 1;
        }
        private readonly int _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        internal NativeTreeModelImage(NativeStorageBudget budget, FrozenContentRegistry content,
            NativeTreeModelAllowance allowance, int properties, int bits, IDisposable ticket)
        { Budget = budget; Content = content; _allowance = allowance; PropertyCount = properties; BitCount = bits; _ticket = ticket; }
        internal void Check(bool callback = false)
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Tree image belongs to its owner thread.");
            if (_transferred) throw new InvalidOperationException("Transferred model image is retirement-only.");
            if (_closed) throw new ObjectDisposedException("NativeTreeModelImage");
            // Set only on receivers built by NewTransferReceiver, which must also see their owner
            // transfer published.
            _receiver?.RequirePublished();
            _allowance.Check(callback);
        }
        internal NativeTreeModelImage NewTransferReceiver(NativeCurrentValueTransfer owner, NativeTreeModelAllowance allowance)
        {
            Check(false);
            // The receiver shares Budget, Content and the counts, but takes the new allowance, no
            // ticket and zero ring dependents.
            if (_loan || _ringDependents != 1) throw new InvalidOperationException("Model transfer requires the exact unloaned graph.");
            return new NativeTreeModelImage(Budget, Content, allowance, PropertyCount, BitCount, null) { _receiver = owner };
        }
        internal void MoveTo(NativeTreeModelImage receiver)
        {
            // The source drops each reference it hands over, so only the receiver holds the arrays
            // and ticket. _transferred then makes the source's Check throw, but it can still be
            // disposed.
            receiver.DefaultBinding = DefaultBinding; DefaultBinding = null;
            receiver.Biomes = Biomes; receiver.Roles = Roles; receiver.Models = Models; receiver._ticket = _ticket;
            Biomes = null; Roles = null; Models = null; _ticket = null; _transferred = true;
        }

        internal void RequireExclusiveRetirement(NativeTreeModelAllowance allowance, int rings = 1)
        {
            // The allowance must be the very instance this image was built with; _transferred is
            // not checked here.
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId || _closed ||
                _loan || _ringDependents != rings || !ReferenceEquals(_allowance, allowance))
                throw new InvalidOperationException("Tree retirement requires its private unloaned image graph.");
        }
        /// <summary>
        /// The second Check throws at once if the clamped End is already past.
        /// </summary>
        internal void ClampEnd(long end) { Check(false); _allowance.Clamp(end); Check(false); }
        internal void Loan() { Check(false); if (_loan) throw new InvalidOperationException("Tree image already has a target loan."); _loan = true; }
        /// <summary>
        /// Clears the loan with no thread or state checks.
        /// </summary>
        internal void Return() { _loan = false; }
        public void Dispose()
        {
            if (_thread != System.Threading.Thread.CurrentThread.ManagedThreadId) throw new InvalidOperationException("Tree image belongs to its owner thread.");
            // Tested before _closed, so a repeated Dispose returns quietly only while no loan or
            // dependent remains.
            if (_loan || _ringDependents != 0) throw new InvalidOperationException("Tree image retains a live target or ring-image loan.");
            if (_closed) return;
            DefaultBinding = null; Biomes = null; Roles = null; Models = null;
            // The ticket is nulled after disposal, so it is disposed at most once.
            if (_ticket != null) { _ticket.Dispose(); _ticket = null; }
            _closed = true;
        }
        internal sealed class Model { internal NativeEffectiveModelInputs.Header Header; internal NativeEffectiveModelInputs.TreeBit[] Bits; internal bool Torches; }
        internal struct Biome { internal int Alias, Start, Count; internal bool HasTrees; }
        internal struct Role { internal int Biome, Model, Probability; }
    }
}
