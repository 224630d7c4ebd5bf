using System;
using System.IO;
using IxdeZa.Core.Persistence;

namespace IxdeZa.Core.Network;

/// <summary>Authenticated in-process snapshot for the current OS user's local profile.</summary>
public sealed class TrustedOfflineProfileContext
{
    internal TrustedOfflineProfileContext(LocalProfileRecord profile)
    {
        if (!profile.IsValid) {
            throw new ArgumentException("A valid local profile is required.", nameof(profile));
        }
        Profile = profile;
        // The subject is the lowercase "D" form of ProfileId, so principals for one profile always
        // compare equal as strings.
        Principal = new VerifiedPrincipal(TrustedOfflineProfile.LocalIssuer, profile.ProfileId.ToString("D").ToLowerInvariant());
    }

    public LocalProfileRecord Profile { get; }
    public VerifiedPrincipal Principal { get; }
}

/// <summary>
/// Absolute, per-user, non-routable entry path for offline use. It contains no
/// credential, transport, account service, server endpoint, lease, or session API.
/// </summary>
public static class TrustedOfflineProfile
{
    public const string LocalIssuer = "ixdeza.local-profile/v1";

    public static string CurrentPath
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // An empty folder path would make the combined path relative and resolve against the
            // working directory, so it throws instead.
            if (string.IsNullOrWhiteSpace(appData)) {
                throw new InvalidOperationException("The current OS-user LocalApplicationData path is unavailable.");
            }
            return Path.GetFullPath(Path.Combine(appData, "IxdeZa", "Identity", "profile.wnlp"));
        }
    }

    public static TrustedOfflineProfileContext ProvisionForNewUse()
    {
        var filesystem = new SystemBoundedAtomicFileSystem();
        return new TrustedOfflineProfileContext(AccessRecord(filesystem, CurrentPath, provision: true));
    }

    public static TrustedOfflineProfileContext RequireExistingProfile()
    {
        var filesystem = new SystemBoundedAtomicFileSystem();
        return new TrustedOfflineProfileContext(AccessRecord(filesystem, CurrentPath, provision: false));
    }

    /// <summary>
    /// Keeps lease acquisition and the same-handle load/create decision together.
    /// No exception is mapped to success.
    /// </summary>
    internal static LocalProfileRecord AccessRecord(
        IBoundedAtomicFileSystem fileSystem,
        string currentPath,
        bool provision)
    {
        if (fileSystem is null) {
            throw new ArgumentNullException(nameof(fileSystem));
        }
        // The lease is held across load or create and released on return or exception, so no
        // concurrent access can create a second profile. The store opens the path as the lease
        // resolved it.
        using var lease = ExclusiveWorldPathLease.Acquire(currentPath);
        var store = new LocalProfileStore(fileSystem, lease.CurrentPath);
        return provision ? store.ProvisionForNewUse() : store.RequireExistingProfile();
    }
}
