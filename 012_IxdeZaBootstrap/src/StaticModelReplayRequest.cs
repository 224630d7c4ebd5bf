/*
 * Defines the request, error type and byte budget for a static model replay run started from a
 * Unity coroutine. StaticModelReplayCoroutineHost hands a request to IxdeZaStaticModelReplay.Run
 * together with Application.Quit. Contract failures carry a field path, which defaults to "$" when
 * none is given. One StaticModelArtifactBudget can be shared across writes: each canonical JSON
 * write is measured, charged against the remaining bytes under a lock, and then written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using System.Security.Cryptography;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    internal sealed class StaticModelReplayCoroutineHost : MonoBehaviour
    {
        public void Begin(StaticModelReplayRequest request)
        {
            // Application.Quit is passed as a delegate and is not called here.
            StartCoroutine(IxdeZaStaticModelReplay.Run(request, Application.Quit));
        }
    }

    public sealed class StaticModelReplayContractException : Exception
    {
        /// <summary>
        /// The "$" default applies to both the message prefix and FieldPath, so a null path with
        /// reason "bad" gives the message "$: bad".
        /// </summary>
        public StaticModelReplayContractException(string fieldPath, string reason)
            : base((string.IsNullOrEmpty(fieldPath) ? "$" : fieldPath) + ": " + reason)
        {
            FieldPath = string.IsNullOrEmpty(fieldPath) ? "$" : fieldPath;
        }

        public string FieldPath { get; }
    }

    public sealed class StaticModelReplayRequest
    {
        internal StaticModelReplayRequest(int schemaVersion, string replayProfile, string bundleDirectory, string outputDirectory, string allocationOrder, string expectedEmitterInputsFile, string expectedModelInputsFile, string expectedRenderInputsFile, IEnumerable<string> usedModelKeys)
        {
            SchemaVersion = schemaVersion;
            ReplayProfile = replayProfile;
            BundleDirectory = bundleDirectory;
            OutputDirectory = outputDirectory;
            AllocationOrder = allocationOrder;
            ExpectedEmitterInputsFile = expectedEmitterInputsFile;
            ExpectedModelInputsFile = expectedModelInputsFile;
            ExpectedRenderInputsFile = expectedRenderInputsFile;
            // ToArray copies the keys at construction, so later changes to the caller's sequence
            // do not show up in UsedModelKeys.
            UsedModelKeys = Array.AsReadOnly(usedModelKeys.ToArray());
        }

        public int SchemaVersion { get; }
        public string ReplayProfile { get; }
        public string BundleDirectory { get; }
        public string OutputDirectory { get; }
        public string AllocationOrder { get; }
        public string ExpectedEmitterInputsFile { get; }
        public string ExpectedModelInputsFile { get; }
        public string ExpectedRenderInputsFile { get; }
        public IReadOnlyList<string> UsedModelKeys { get; }
    }

    public sealed class StaticModelArtifactBudget
    {
        private long _remainingBytes;
        private readonly object _gate = new object();

        public StaticModelArtifactBudget(long maximumBytes)
        {
            // The accepted range is 0 to 33554432 bytes (32 MiB), inclusive at both ends.
            if (maximumBytes < 0L || maximumBytes > 33554432L)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            }
            _remainingBytes = maximumBytes;
        }

        public long RemainingBytes
        {
            get { lock (_gate) { return _remainingBytes; } }
        }

        public long WriteCanonical(string json, Stream destination, string fieldPath)
        {
            if (string.IsNullOrEmpty(fieldPath)) { fieldPath = "$canonical"; }
            // Measuring runs outside the lock, so only the budget check, the deduction and the
            // write are serialized.
            var measured = StaticModelReplayContracts.MeasureCanonicalJson(json, fieldPath);
            lock (_gate)
            {
                if (measured > _remainingBytes)
                {
                    throw new StaticModelReplayContractException(
                        fieldPath,
                        "aggregate artifact budget exceeded");
                }
                // The bytes are deducted before the object is loaded and written, so an exception
                // from either step leaves the charge in place.
                _remainingBytes -= measured;
                var root = StaticModelReplayContracts.LoadScannedCanonicalObject(json, fieldPath);
                // The write stays inside the lock, so concurrent writers sharing one budget write
                // one at a time.
                return StaticModelReplayContracts.WritePremeasuredCanonical(
                    root,
                    destination,
                    measured,
                    fieldPath);
            }
        }
    }
}
