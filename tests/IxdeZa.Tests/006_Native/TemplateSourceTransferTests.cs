/*
 * Checks a template source transfer end to end inside one process. A one-cell template is planned
 * against a flat demo world and turned into a root input and an outbound bundle. It is then sent
 * by a sender whose two callbacks carry framed records through an in-memory queue. The receiving
 * callback decodes the queued frames, encodes its receipt as frames and returns them for the
 * sender to check. The test asserts that the session, preparation and manifest digests agree on
 * both ends and that every queued frame was consumed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Core.Content;
using IxdeZa.Core.Generation;
using IxdeZa.Core.Network;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;
using IxdeZa.Tests.Simulation;
using IxdeZa.Tests.VoxelPlayDemos;
using UnityEngine;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4.Native
{
    /// <summary>
    /// The V2 template source exchange as the worker pipe carries it, with the two ends joined in
    /// memory: a root input captured from the stand-in world is sent as framed records and taken
    /// back, and the receipt binds the exact manifest and preparation.
    /// </summary>
    [Collection("UnityEngine")]
    public class TemplateSourceTransferTests
    {
        public TemplateSourceTransferTests() => EngineLoop.Reset();

        /// <summary>
        /// Chunk row 3 of a 16-cell layout starts at y 48, so the pillar cell at local y 13 sits at
        /// y 61, inside the area loaded around y 60.
        /// </summary>
        static readonly ChunkCoord Chunk = new(0, 3, 0);
        static readonly VoxelGridLayout Layout = new(16);

        /// <summary>
        /// Rebuilds what a reader on the far end would hold. A received-frames set is sized to the
        /// sent count under the shared queue and storage budgets, and each frame is reserved by its
        /// length before it is filled. Frames are cloned so the receiver never shares arrays with
        /// the sending side. EnsureComplete follows the last SetFrame, and the deadline is attached
        /// last.
        /// </summary>
        static NativeReceivedFrames Carry(IReadOnlyList<byte[]> sent, NativeProcessBudget.QueueBudget queue,
            NativeStorageBudget budget, NativeDeadline deadline)
        {
            var frames = NativeReceivedFrames.CreateForBudgetedRead(queue, sent.Count, budget);
            for (int i = 0; i < sent.Count; i++)
            {
                frames.ReserveFrame(i, sent[i].Length, false);
                frames.SetFrame(i, (byte[])sent[i].Clone());
            }
            frames.EnsureComplete();
            frames.Deadline = deadline;
            return frames;
        }

        /// <summary>
        /// Every digest in the identity is the same hash of a single byte, except the registry's
        /// mapping and content hashes. Those two hashes and two fresh GUIDs are what tie the
        /// identity to this pack and this run.
        /// </summary>
        static NativeSessionIdentity Session(FrozenContentRegistry content)
        {
            var world = new WorldId(Guid.NewGuid());
            Hash256 hash = Hash256.Compute(new byte[] { 1 });
            return new NativeSessionIdentity(world, ContentKey.BuiltIn("dimension/overworld"),
                new WorldGenerationProvenance(WorldGenerationProvenance.CurrentSchemaVersion, world, ContentKey.BuiltIn("worldgen/flat"), hash, 7, 1, hash),
                hash, content.MappingHash, content.ContentHash, hash, hash, hash, NativeExecutionContractV1.Instance, hash,
                ContentKey.BuiltIn("runtime/test"), Guid.NewGuid(), 1);
        }

        [Fact]
        public async Task A_captured_root_input_crosses_the_framed_exchange_and_its_receipt_matches()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            demo.Env.ChunkCheckArea(new Vector3d(0, 60, 0), new Vector3(8, 8, 8));
            var pack = TestPack.Enable(TestPack.Declare("voxel/stone", ContentKind.Voxel), TestPack.Declare("voxel/grass", ContentKind.Voxel),
                TestPack.Declare("item/stone", ContentKind.Item));
            ContentHandle stone = pack.Handle("voxel/stone");
            var backend = new VoxelPlay4Backend(demo.Env, pack.Content, new[]
            {
                new VoxelPlay4Binding(stone, demo.Stone), new VoxelPlay4Binding(pack.Handle("voxel/grass"), demo.Grass),
            });
            var state = new VoxelTemplateState(new VoxelValue(stone));
            var pillar = new FrozenVoxelTemplateDefinition(backend.Content, new[]
            {
                new VoxelTemplateCell(0, 0, 0, state, pack.Handle("item/stone")),
            }, 0, false);
            // The occupancy callback reports no cell as occupied, and planning must return Ready.
            // The resulting plan is the only input to the root input below.
            Assert.Equal(VoxelTemplatePlanStatus.Ready, VoxelTemplatePlacement.TryPlan(backend.BindTemplateOccupancy(_ => false),
                Layout, pillar, Layout.FromCoordinates(Chunk, 3, 13, 3), 0, out VoxelTemplatePlan plan));

            // One budget of 64L*1024*1024 = 67,108,864 bytes is shared by capture, send, receive
            // and receipt encoding.
            var budget = new NativeStorageBudget(64L * 1024 * 1024, 64);
            var deadline = new NativeDeadline(TimeSpan.FromSeconds(30));
            var identity = new NativeTemplateSessionIdentityV2(Session(pack.Content));
            using NativeTemplateRootInputV2 input = NativeTemplateRootInputV2.Create(plan, backend, budget);
            using NativeTemplateOutboundSourceBundleV2 bundle = NativeTemplateOutboundSourceBundleV2.Capture(input, budget, deadline);

            var queue = new NativeProcessBudget.QueueBudget();
            // The wire is first in, first out. The send callback enqueues each batch of frames,
            // and the receive callback dequeues the first batch and then passes a dequeue callback
            // for later records. Frames are therefore read in the order they were sent.
            var wire = new Queue<NativeReceivedFrames>();
            NativeTemplateSourceExchangeV2.Received received = null;
            NativeTemplateReceivedSourceBundleV2.Receipt sent = await NativeTemplateSourceSenderV2.SendAsync(identity, bundle, budget, queue,
                new NativeTemplateChannelStateV2(identity), deadline, CancellationToken.None,
                (frames, limit, cancellation) => { wire.Enqueue(Carry(frames.Frames, queue, budget, limit)); return Task.CompletedTask; },
                async (limit, cancellation) =>
                {
                    // Both ends are given the same identity and budget, so the session the
                    // receiver checks is the one the sender bound.
                    received = await NativeTemplateSourceExchangeV2.ReceiveAsync(wire.Dequeue(), identity, budget, cancellation,
                        (recordLimit, c) => Task.FromResult(wire.Dequeue()));
                    // The receipt is encoded under the limit the sender supplied and carried like
                    // the outbound frames. The sender then compares it with what it sent.
                    using var reply = NativeTemplateTransferFramesV2.EncodeReceipt(queue, identity, received.Receipt, budget, limit, cancellation);
                    return Carry(reply.Frames, queue, budget, limit);
                });

            // received is assigned inside the callback, so it is disposed here, after SendAsync
            // has returned.
            using (received)
            {
                Assert.Equal(identity.SessionDigest, sent.Session);
                Assert.Equal(bundle.PreparationDigest, sent.Preparation);
                Assert.Equal(received.Receipt.Manifest, sent.Manifest);
                // An empty queue shows the receiver dequeued every batch the sender enqueued.
                Assert.Empty(wire);
            }
        }
    }
}
