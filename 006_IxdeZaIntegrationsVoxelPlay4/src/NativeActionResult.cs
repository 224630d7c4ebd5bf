using System;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>The worker's answer to one action exchange, read by the kind of its reply.</summary>
    public readonly struct NativeActionResult
    {
        public NativeActionResult(NativeReply reply)
        {
            Reply = reply ?? throw new ArgumentNullException(nameof(reply));
        }

        public NativeReply Reply { get; }
        public NativeReplyKind Kind { get { return Reply.Kind; } }

        public static implicit operator NativeActionResult(NativeReply reply) { return new NativeActionResult(reply); }
    }
}
