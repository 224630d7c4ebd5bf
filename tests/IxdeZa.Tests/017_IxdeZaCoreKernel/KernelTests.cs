/*
 * Unit tests for kernel building blocks. They cover a thread-bound memory account with a byte
 * budget and a fixed slot table, the creative-mode permission check, version parsing and ordering,
 * and SHA-256 hashing with hex round-trips.
 */
using System.Text;
using System.Threading;
using IxdeZa.Core.Kernel;
using Xunit;

namespace IxdeZa.Tests.Kernel;

public class CoreMemoryAccountTests
{
    [Fact]
    public void ReserveReleaseAndRetire()
    {
        // The floor is the control overhead quoted for four slots. The budget is floor + 1000, so
        // 1000 bytes are left for reservations, and `ReservedBytes` already counts the floor.
        long floor = CoreMemoryAccount.QuoteControl(4);
        var account = CoreMemoryAccount.Create(floor + 1000, 4, floor);
        Assert.Equal(CoreMemoryStatus.Success, account.TryReserve(600, out var first));
        Assert.Equal(floor + 600, account.ReservedBytes);
        // Over budget: only 400 bytes remain.
        Assert.Equal(CoreMemoryStatus.CapacityExceeded, account.TryReserve(500, out _));
        // A negative size is rejected as `Invalid` rather than counted against the budget.
        Assert.Equal(CoreMemoryStatus.Invalid, account.TryReserve(-1, out _));
        Assert.Equal(CoreMemoryStatus.Success, account.TryRelease(first));
        // A released handle is stale and cannot be released twice.
        Assert.Equal(CoreMemoryStatus.Stale, account.TryRelease(first));
        Assert.Equal(CoreMemoryStatus.Success, account.TryReserve(10, out var second));
        // `Busy` because `second` is still reserved.
        Assert.Equal(CoreMemoryStatus.Busy, account.TryRetire());
        // Retiring closes admission even while reservations are live.
        Assert.False(account.IsAdmissionOpen);
        // After retiring, a new reservation is reported as `Stale`, not `CapacityExceeded`.
        Assert.Equal(CoreMemoryStatus.Stale, account.TryReserve(1, out _));
        Assert.Equal(CoreMemoryStatus.Success, account.TryRelease(second));
        Assert.Equal(CoreMemoryStatus.Success, account.TryRetire());
        // The cleanup acknowledgement succeeds only after a successful retire.
        Assert.Equal(CoreMemoryStatus.Success, account.TryAcknowledgeLastBorrowerCleanup());
    }

    [Fact]
    public void RefusesOtherThreadsAndFullSlotTables()
    {
        long floor = CoreMemoryAccount.QuoteControl(2);
        var account = CoreMemoryAccount.Create(floor + 100, 2, floor);
        CoreMemoryStatus fromOtherThread = CoreMemoryStatus.Success;
        // The account is bound to the thread that created it. The other thread gets `WrongThread`,
        // and its call does not use up the slot.
        var thread = new Thread(() => fromOtherThread = account.TryReserve(1, out _));
        thread.Start();
        thread.Join();
        Assert.Equal(CoreMemoryStatus.WrongThread, fromOtherThread);
        Assert.Equal(CoreMemoryStatus.Success, account.TryReserve(1, out _));
        // The bootstrap slot plus one reservation fill a two-slot account.
        Assert.Equal(CoreMemoryStatus.CapacityExceeded, account.TryReserve(1, out _));
        // A budget below the quoted floor is refused at creation.
        Assert.Throws<ArgumentOutOfRangeException>(() => CoreMemoryAccount.Create(floor - 1, 2, floor - 1));
    }
}

public class CreativeModePolicyTests
{
    /// <summary>
    /// Rows: a build grant allows block placement but not flying. Standard mode refuses a valid
    /// operation with `RequiresCreativeMode`, yet reports an unknown operation as
    /// `InvalidOperation`. `ComponentValidation` mode is `InvalidMode`, and an undefined capability
    /// bit (0x100) gives `InvalidCapabilities`.
    /// </summary>
    [Theory]
    [InlineData(WorldGameplayMode.Creative, CreativeCapabilities.Build, CreativeOperation.PlaceBlock, CreativeModeDecision.Allowed)]
    [InlineData(WorldGameplayMode.Creative, CreativeCapabilities.Build, CreativeOperation.Fly, CreativeModeDecision.MissingCapability)]
    [InlineData(WorldGameplayMode.Standard, CreativeCapabilities.All, CreativeOperation.GrantItems, CreativeModeDecision.RequiresCreativeMode)]
    [InlineData(WorldGameplayMode.Standard, CreativeCapabilities.All, (CreativeOperation)99, CreativeModeDecision.InvalidOperation)]
    [InlineData(WorldGameplayMode.ComponentValidation, CreativeCapabilities.All, CreativeOperation.Fly, CreativeModeDecision.InvalidMode)]
    [InlineData(WorldGameplayMode.Creative, (CreativeCapabilities)0x100 | CreativeCapabilities.Build, CreativeOperation.PlaceBlock, CreativeModeDecision.InvalidCapabilities)]
    public void EvaluatesModeThenCapabilitiesThenOperation(WorldGameplayMode mode, CreativeCapabilities grants,
        CreativeOperation operation, CreativeModeDecision expected)
    {
        Assert.Equal(expected, CreativeModePolicy.Evaluate(mode, grants, operation));
    }
}

public class SemanticVersionTests
{
    [Fact]
    public void ParsesAndOrdersByPrecedence()
    {
        // A pre-release ranks below its release. Numeric parts compare as numbers, so alpha.2 >
        // alpha.1 and 1.10.0 > 1.9.9. Build metadata does not affect equality. A leading zero or a
        // missing patch number fails to parse.
        var release = SemanticVersion.Parse("1.2.3");
        var pre = SemanticVersion.Parse("1.2.3-alpha.1");
        var withBuild = SemanticVersion.Parse("1.2.3+build.7");
        Assert.True(pre < release);
        Assert.True(SemanticVersion.Parse("1.2.3-alpha.2") > pre);
        Assert.True(SemanticVersion.Parse("1.10.0") > SemanticVersion.Parse("1.9.9"));
        Assert.Equal(release, withBuild);
        Assert.False(SemanticVersion.TryParse("01.2.3", out _));
        Assert.False(SemanticVersion.TryParse("1.2", out _));
    }
}

public class Hash256Tests
{
    [Fact]
    public void ComputesSha256AndRoundTripsHex()
    {
        // `ToString` gives lowercase hex, while `Parse` also accepts uppercase. The offset
        // overload hashes 3 bytes from index 1, which is "abc" inside "xabcx". `TryParse` refuses
        // text that is not a full hash.
        var hash = Hash256.Compute(Encoding.ASCII.GetBytes("abc"));
        const string expected = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        Assert.Equal(expected, hash.ToString());
        Assert.Equal(hash, Hash256.Parse(expected.ToUpperInvariant()));
        Assert.Equal(hash, Hash256.Compute(Encoding.ASCII.GetBytes("xabcx"), 1, 3));
        Assert.False(Hash256.TryParse("abc", out _));
    }
}
