using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VoxelPlay;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal sealed partial class NativeWorkerWorldSession
    {
        /// <summary>
        /// Every lifecycle step runs on the owner thread, before teardown and while neither the
        /// caller's cancellation nor the session or template-source deadline has run out.
        /// </summary>
        private void CheckActive()
        {
            RequireThread(); RequireNoTeardownFailure();
            if (_shutdownRequested || Closed) throw new ObjectDisposedException("NativeWorkerWorldSession", "The native session has shut down.");
            WindowsNativeWorkerJob.CheckActive(_deadline, _cancellation);
            if (_templateSourceDeadline != null) WindowsNativeWorkerJob.CheckActive(_templateSourceDeadline, _cancellation);
        }

        /// <summary>
        /// The native chunk admission guard: a chunk may be requested only at a closure
        /// coordinate's centre. Any other request is cancelled and recorded as the stage's
        /// permanent rejection.
        /// </summary>
        private void RequireAdmittedChunk(Vector3d chunkPosition, ref bool cancel)
        {
            double x = Math.Floor(chunkPosition.x / 16.0), y = Math.Floor(chunkPosition.y / 16.0), z = Math.Floor(chunkPosition.z / 16.0);
            bool centred = !double.IsNaN(x) && !double.IsNaN(y) && !double.IsNaN(z) && x >= int.MinValue && x <= int.MaxValue && y >= int.MinValue && y <= int.MaxValue && z >= int.MinValue && z <= int.MaxValue &&
                chunkPosition.x == x * 16.0 + 8.0 && chunkPosition.y == y * 16.0 + 8.0 && chunkPosition.z == z * 16.0 + 8.0;
            if (_stageAdmissionFailure == null && centred && _stageClosure != null && _stageClosure.Contains(new ChunkCoord((int)x, (int)y, (int)z))) return;
            cancel = true;
            RejectStageAdmission(_stageAdmissionFailure ?? "Native chunk creation was requested outside the declared closure.");
        }

        /// <summary>
        /// The prepared stage is visible only while the session is live, its admission guard has
        /// never rejected and the receipt still validates against the envelope that prepared it
        /// (or the given one).
        /// </summary>
        internal bool TryObserveStage(out NativeStageReceipt stage, out string failure, NativeRequest envelope)
        {
            stage = null; failure = null;
            RequireThread();
            if (_teardownFailure != null || _shutdownRequested || Closed) { failure = "The native session has shut down."; return false; }
            if (_stageAdmissionFailure != null) { failure = _stageAdmissionFailure; return false; }
            if (_preparedStage == null || _stageEnvelope == null) { failure = "No native stage has been prepared."; return false; }
            var validation = NativeStageReceiptValidator.Validate(envelope ?? _stageEnvelope, _preparedStage, _stageArrivalContext);
            if (!validation.IsSuccess) { failure = validation.Message; return false; }
            stage = _preparedStage;
            return true;
        }

        /// <summary>
        /// The mesher admits no new job once the session is shutting down, closed or no longer
        /// the active owner of an initialized template-source lifetime.
        /// </summary>
        internal bool TemplateSourceLifecycleAdmissionsStopped
        {
            get { return _shutdownRequested || Closed || _teardownFailure != null || !Initialized || !_templateSourceStarted || !ReferenceEquals(_activeOwner, this); }
        }

        /// <summary>
        /// Runs one native transaction on the prepared stage. The first transaction freezes the
        /// stage's settled images as the baseline; every transaction first proves the resident
        /// closure still matches it, and a success moves the baseline to the new resident state.
        /// A failed baseline check faults the service for good.
        /// </summary>
        internal NativeTransactionReceipt RunTransaction(INativeWorkerEndpoint endpoint, NativeDeadline deadline)
        {
            CheckActive();
            if (endpoint == null || deadline == null) throw new ArgumentNullException(endpoint == null ? "endpoint" : "deadline");
            if (!Initialized || Backend == null || _stageRequest == null || _preparedStage == null)
                throw new InvalidOperationException("Native transactions require a prepared owned session.");
            if (TransactionFaulted) throw new InvalidOperationException("Native transaction service faulted; retire this worker.");
            if (_transactionLoop == null)
            {
                _transactionWitness = _preparedStage.Witness;
                _transactionBaseline = _preparedStage.AfterImages.ToDictionary(image => image.Coordinate, image => image.PayloadHash);
                _transactionLoop = new NativeWorkerTransactionLoop(_stageRequest.Identity, CaptureTransactionImage, _builder.Active.Content);
            }
            try { RequireTransactionBaseline(deadline); }
            catch { _transactionAdmissionFaulted = true; throw; }
            var receipt = _transactionLoop.Run(endpoint, Backend, deadline);
            CheckActive();
            foreach (var coordinate in _stageClosure.ToArray())
                _transactionBaseline[coordinate] = Hash256.Compute(_stageCodec.Encode(Environment.GetChunk(Center(coordinate), false)));
            return receipt;
        }

        private NativeChunkImage CaptureTransactionImage(ChunkCoord coordinate)
        {
            IxdeZaNativeLightingDrain.PublicationReport report;
            RequirePublication(out report);
            return CaptureImages(report).Single(image => image.Coordinate == coordinate);
        }

        internal sealed partial class PublicationPumpAdmission
        {
            /// <summary>
            /// Runs before each admitted native call: the session is still the live owner, the
            /// receipt and upload roots are unchanged, and every member still sits in its admitted
            /// cache row, pool slot, voxel buffer and position.
            /// </summary>
            private void RequireBeforeNative()
            {
                Need(!Closed && Session != null && ReferenceEquals(_activeOwner, Session));
                Session.CheckActive(); Ceiling();
                Receipt.Require(this); RequireUploadRoots();
                Need(ReferenceEquals(PoolFI.GetValue(Environment), Pool) && ReferenceEquals(CacheFI.GetValue(Environment), Cache));
                for (int i = 0; i < Members.Length; i++)
                {
                    if ((i & 15) == 0) Ceiling();
                    CachedChunk row;
                    Need(Cache.TryGetValue(Hash(Positions[i]), out row) && ReferenceEquals(row, Rows[i]) && ReferenceEquals(row.chunk, Members[i]) &&
                        ReferenceEquals(Members[i].voxels, Buffers[i]) && Members[i].poolIndex == Indices[i] && Same(Members[i].position, Positions[i]));
                }
                Ceiling();
            }
        }
    }
}
