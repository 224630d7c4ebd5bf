/*
 * Checks that a worker supervisor for a four-executable package refuses to start on a non-Windows
 * host. The refused start must leave no process, no authentication and no directory behind, and a
 * second start must be rejected. The test returns at once on Windows, so its assertions run only
 * on other hosts.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IxdeZa.Integrations.VoxelPlay4;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4.Native
{
    public class WorkerSupervisorTests
    {
        [Fact]
        public async Task The_supervisor_refuses_its_worker_off_windows_and_is_spent()
        {
            if (OperatingSystem.IsWindows()) return;
            // The same 64-character hex string, the length of a SHA-256 digest in hex, fills every
            // digest field and file entry.
            string sha = new string('a', 64);
            string[] paths = { "IxdeZa.exe", "IxdeZaServer.exe", "IxdeZaWorker.exe", "IxdeZaWorkerServer.exe" };
            var manifest = new NativeWorkerPairManifest(NativeWorkerPairBuildKind.Release, "6000.6.4f1", "52.0", sha, sha, sha,
                NativeExecutionContractV1.Instance.Digest.ToString(), Array.ConvertAll(paths, path => new NativeWorkerPairFileEntry(path, 1, sha)),
                new[]
                {
                    new NativeWorkerPairExecutable(NativeWorkerPairRole.Root, paths[0]), new NativeWorkerPairExecutable(NativeWorkerPairRole.Server, paths[1]),
                    new NativeWorkerPairExecutable(NativeWorkerPairRole.Worker, paths[2]), new NativeWorkerPairExecutable(NativeWorkerPairRole.WorkerServer, paths[3]),
                });
            // A root named with a fresh GUID under the temp folder lets the directory check below
            // tell whether the supervisor created anything.
            string root = Path.Combine(Path.GetTempPath(), "ixdeza-native-" + Guid.NewGuid().ToString("N"));
            using var supervisor = new NativeWorkerSupervisor(Path.Combine(root, "package"), manifest,
                NativeWorkerPairRole.Worker, Path.Combine(root, "logs"));
            var deadline = new NativeDeadline(TimeSpan.FromSeconds(5));

            await Assert.ThrowsAsync<PlatformNotSupportedException>(() => supervisor.StartAsync(null, deadline, CancellationToken.None));

            // Nothing was launched or written, and the spent supervisor starts no second lifetime.
            Assert.False(supervisor.IsAuthenticated);
            Assert.Equal(0u, supervisor.ProcessId);
            Assert.False(Directory.Exists(root));
            // The second start throws InvalidOperationException rather than the platform error, so
            // the failed first attempt has already used up the supervisor.
            await Assert.ThrowsAsync<InvalidOperationException>(() => supervisor.StartAsync(null, deadline, CancellationToken.None));
        }
    }
}
