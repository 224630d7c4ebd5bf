/*
 * Exercises the persistence file primitives on a real temporary folder: Linux staged replacement
 * of a save, temp-then-commit writes with a backup, size-bounded reads, an exclusive world path
 * lease and the local profile store. Each test owns its PersistenceTestFolder, so no files are
 * shared between tests. The replacement tests drive one operation through a fixed call order and
 * check the receipt after each step. The profile tests build a new store for every call, so each
 * result comes from what is on disk.
 */
using System;
using System.IO;
using System.Text;
using IxdeZa.Core.Network;
using IxdeZa.Core.Persistence;
using Xunit;

namespace IxdeZa.Tests.Persistence;

public class LinuxReplacementTests
{
    /// <summary>
    /// Reserves a staging with an unlimited proof budget and the fixed sizes below, then calls
    /// Initialize before any Begin; each caller disposes the returned staging.
    /// </summary>
    static LinuxOwnedFileStaging Staging()
    {
        var staging = LinuxOwnedFileStaging.ReserveReplacementPublication(new UnlimitedProofBudget(), 1024, 4096, 64, 1 << 20);
        staging.Initialize();
        return staging;
    }

    [Fact]
    public void ReplacementPublishesTheCandidateAndKeepsTheOldFileAsBackup()
    {
        // Where the platform has no support, the test returns before any assertion, so it passes
        // there without checking anything.
        if (!LinuxOwnedFileStaging.IsSupported) return;
        using var folder = new PersistenceTestFolder();
        File.WriteAllText(folder.File("world.sav"), "old");
        byte[] candidate = Encoding.ASCII.GetBytes("new save");
        using var staging = Staging();
        var operation = staging.Begin(folder.File("world.sav.stage"));
        Assert.Equal(LinuxFileCode.Success, operation.Open().Code);
        Assert.Equal(LinuxFileCode.Success, operation.WriteAndVerify(candidate, candidate.Length).Code);
        // The receipt states must run BackupPendingSync, BackupReady, PendingConfirmation,
        // Committed; the arguments name the current file, the backup and the backup's temporary
        // file.
        Assert.Equal(LinuxReplacementState.BackupPendingSync, operation.PrepareReplacement("world.sav", "world.sav.bak", "world.sav.bak.tmp").State);
        Assert.Equal(LinuxReplacementState.BackupReady, operation.ConfirmBackup().State);
        Assert.Equal(LinuxReplacementState.PendingConfirmation, operation.ReplaceCurrent().State);
        Assert.Equal(LinuxReplacementState.Committed, operation.ConfirmReplacement().State);
        Assert.Equal(LinuxFileCode.Success, operation.Retire().Code);

        Assert.Equal("new save", File.ReadAllText(folder.File("world.sav")));
        Assert.Equal("old", File.ReadAllText(folder.File("world.sav.bak")));
        Assert.False(File.Exists(folder.File("world.sav.stage")));
    }

    [Fact]
    public void ACrashBetweenStagingAndCommitLeavesTheOldSaveReadable()
    {
        if (!LinuxOwnedFileStaging.IsSupported) return;
        using var folder = new PersistenceTestFolder();
        File.WriteAllText(folder.File("world.sav"), "old");
        byte[] candidate = Encoding.ASCII.GetBytes("new save");
        // The using block disposes the staging before the checks below, so they see the files as
        // an interrupted run leaves them.
        using (var staging = Staging())
        {
            var operation = staging.Begin(folder.File("world.sav.stage"));
            operation.Open();
            operation.WriteAndVerify(candidate, candidate.Length);
            operation.PrepareReplacement("world.sav", "world.sav.bak", "world.sav.bak.tmp");
            operation.ConfirmBackup();
            // The process stops here: the staged candidate is never renamed over CURRENT.
            Assert.Equal(LinuxFileCode.Success, operation.Retire().Code);
        }

        // With the backup confirmed but ReplaceCurrent never called, the current file still reads
        // old, the backup already holds a copy, and Retire has removed the staged candidate.
        Assert.Equal("old", File.ReadAllText(folder.File("world.sav")));
        Assert.Equal("old", File.ReadAllText(folder.File("world.sav.bak")));
        Assert.False(File.Exists(folder.File("world.sav.stage")));
    }

    [Fact]
    public void ReplacementIsRefusedWhenThereIsNoCurrentFile()
    {
        if (!LinuxOwnedFileStaging.IsSupported) return;
        using var folder = new PersistenceTestFolder();
        byte[] candidate = Encoding.ASCII.GetBytes("x");
        using var staging = Staging();
        var operation = staging.Begin(folder.File("world.sav.stage"));
        operation.Open();
        operation.WriteAndVerify(candidate, candidate.Length);
        // With no world.sav present, the very first replacement step is rejected, yet Retire still
        // succeeds and removes the staged file, so a refused replacement leaves nothing behind.
        var receipt = operation.PrepareReplacement("world.sav", "world.sav.bak", "world.sav.bak.tmp");
        Assert.Equal(LinuxReplacementState.Rejected, receipt.State);
        Assert.Equal(2, receipt.NativeError);
        Assert.Equal(LinuxFileCode.Success, operation.Retire().Code);
        Assert.False(File.Exists(folder.File("world.sav.stage")));
    }
}

public class AtomicFileSystemTests
{
    [Fact]
    public void CommitKeepsThePreviousFileAsBackup()
    {
        using var folder = new PersistenceTestFolder();
        var files = new SystemAtomicFileSystem();
        string current = folder.File("state");
        files.WriteDurable(current + ".tmp", new byte[] { 1 });
        // CommitTemp moves the temp file into place and keeps what it replaces as the backup:
        // after the second commit the current file holds 2, the backup holds 1 and no temp file
        // remains.
        files.CommitTemp(current + ".tmp", current, current + ".bak");
        files.WriteDurable(current + ".tmp", new byte[] { 2 });
        files.CommitTemp(current + ".tmp", current, current + ".bak");

        Assert.Equal(new byte[] { 2 }, files.ReadAllBytes(current));
        Assert.Equal(new byte[] { 1 }, files.ReadAllBytes(current + ".bak"));
        Assert.False(files.Exists(current + ".tmp"));
    }

    [Fact]
    public void BoundedReadsRefuseFilesOutsideTheirBounds()
    {
        using var folder = new PersistenceTestFolder();
        var files = new SystemBoundedAtomicFileSystem();
        File.WriteAllBytes(folder.File("f"), new byte[10]);
        // The two numbers act as lower and upper size bounds: a 10-byte file passes with both at
        // 10, an upper bound of 9 throws BoundedFileSizeException, and a lower bound of 11 throws
        // InvalidDataException instead.
        Assert.Equal(10, files.ReadBounded(folder.File("f"), 10, 10).Length);
        Assert.Throws<BoundedFileSizeException>(() => files.ReadBounded(folder.File("f"), 1, 9));
        Assert.Throws<InvalidDataException>(() => files.ReadBounded(folder.File("f"), 11, 20));
    }
}

public class WorldPathLeaseTests
{
    [Fact]
    public void ASecondHolderIsRefusedUntilTheFirstReleases()
    {
        using var folder = new PersistenceTestFolder();
        string path = folder.File("world");
        // The lease reports the full path, and a second Acquire on the same path throws
        // IOException while the lease is held; disposing it releases the path, so the last Acquire
        // succeeds.
        using (var lease = ExclusiveWorldPathLease.Acquire(path))
        {
            Assert.Equal(Path.GetFullPath(path), lease.CurrentPath);
            Assert.Throws<IOException>(() => ExclusiveWorldPathLease.Acquire(path));
        }
        ExclusiveWorldPathLease.Acquire(path).Dispose();
    }
}

public class LocalProfileStoreTests
{
    [Fact]
    public void AProvisionedProfileIsTheOneLaterRequired()
    {
        using var folder = new PersistenceTestFolder();
        var files = new SystemBoundedAtomicFileSystem();
        string path = folder.File("profile.wnlp");
        Assert.Equal(LocalProfileStoreError.MissingCurrent,
            Assert.Throws<LocalProfileStoreException>(() => new LocalProfileStore(files, path).RequireExistingProfile()).Error);

        LocalProfileRecord created = new LocalProfileStore(files, path).ProvisionForNewUse();
        Assert.True(created.IsValid);
        // Provisioning again returns the record already on disk instead of a new one, and
        // RequireExistingProfile then finds that same record.
        Assert.Equal(created, new LocalProfileStore(files, path).ProvisionForNewUse());
        Assert.Equal(created, new LocalProfileStore(files, path).RequireExistingProfile());
    }

    [Fact]
    public void ACorruptProfileOrALeftoverBackupIsRefused()
    {
        using var folder = new PersistenceTestFolder();
        var files = new SystemBoundedAtomicFileSystem();
        string path = folder.File("profile.wnlp");
        new LocalProfileStore(files, path).ProvisionForNewUse();
        byte[] bytes = File.ReadAllBytes(path);
        // Inverting one stored byte must make loading fail with InvalidData, so the stored bytes
        // are checked when read.
        bytes[10] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Equal(LocalProfileStoreError.InvalidData,
            Assert.Throws<LocalProfileStoreException>(() => new LocalProfileStore(files, path).RequireExistingProfile()).Error);

        // With only a backup left and no current file, provisioning refuses with
        // AmbiguousArtifacts instead of starting a fresh profile.
        File.Move(path, path + ".bak");
        Assert.Equal(LocalProfileStoreError.AmbiguousArtifacts,
            Assert.Throws<LocalProfileStoreException>(() => new LocalProfileStore(files, path).ProvisionForNewUse()).Error);
    }
}
