using System;
using System.IO;
using IxdeZa.Core.World;

namespace IxdeZa.Tests.Persistence;

/// <summary>A fresh folder under the temp directory, removed afterwards.</summary>
sealed class PersistenceTestFolder : IDisposable
{
    public PersistenceTestFolder()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixdeza-persistence-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A proof budget that grants every reservation, as a host with room to spare does.</summary>
sealed class UnlimitedProofBudget : IVoxelAuthorityProofBudget
{
    public IDisposable ReserveAuthorityProof(long modeledBytes) => new Reservation();

    sealed class Reservation : IDisposable
    {
        public void Dispose() { }
    }
}
