/*
 * Checks that an actual set of CURRENT property export values matches an expected set, and throws
 * InvalidOperationException at the first difference. Before each comparison, Step charges one step
 * to a passive lease if one is given, else to the source, else to the target. Require charges
 * steps to the source or target, while RequirePrepaid first calls lease.RequirePass and then
 * charges steps only to the lease. The actual arrays and strings must be distinct instances, and
 * each key must be the very string object held in Strings.
 */
using System;
namespace IxdeZa.Bootstrap
{
  internal static class NativeCurrentPropertyComparison
  {
    /// <summary>
    /// Exactly one step sink is used per call, in the order lease, source, target; when lease and
    /// source are both null, target must be non-null.
    /// </summary>
    private static void Step(NativeCurrentPropertySource source,
      NativePreparedMemberProperties target,
      NativeCurrentPropertySource.PassiveExportLease lease)
    {
      if (lease != null) { lease.RequireStep(); return; }
      if (source != null) { source.RequireExportStep(); return; }
      target.RequireExportStep();
    }
    private static void Need(bool valid)
    { if (!valid) throw new InvalidOperationException(
        "CURRENT property export values/aliases changed."); }
    internal static void Require(NativeCurrentPropertyValues actual,
      NativeCurrentPropertyValues expected, NativeCurrentPropertySource source,
      NativePreparedMemberProperties target)
    { RequireCore(actual, expected, source, target, null); }
    internal static void RequirePrepaid(NativeCurrentPropertyValues actual,
      NativeCurrentPropertyValues expected, NativeCurrentPropertySource.PassiveExportLease lease)
    { lease.RequirePass(actual, expected); RequireCore(actual, expected, null, null, lease); }
    private static void RequireCore(NativeCurrentPropertyValues actual,
      NativeCurrentPropertyValues expected, NativeCurrentPropertySource source,
      NativePreparedMemberProperties target,
      NativeCurrentPropertySource.PassiveExportLease lease)
    {
      Step(source, target, lease);
      // Lengths are checked first so that the later loops, which run over expected lengths, can
      // index the actual arrays without going out of range; expected and its arrays must be
      // non-null.
      Need(actual != null && actual.Version == expected.Version &&
        actual.Containers != null &&
        actual.Containers.Length == expected.Containers.Length &&
        actual.Buckets != null && actual.Buckets.Length == expected.Buckets.Length &&
        actual.Entries != null && actual.Entries.Length == expected.Entries.Length &&
        actual.EntryKinds != null &&
        actual.EntryKinds.Length == expected.EntryKinds.Length &&
        actual.MemberRoots != null &&
        actual.MemberRoots.Length == expected.MemberRoots.Length &&
        actual.Keys != null && actual.Keys.Length == expected.Keys.Length &&
        actual.Strings != null && actual.Strings.Length == expected.Strings.Length);
      for (int c = 0; c < expected.MemberRoots.Length; c++)
      { Step(source, target, lease);
        Need(actual.MemberRoots[c] == expected.MemberRoots[c]); }
      for (int c = 0; c < expected.Containers.Length; c++)
      { Step(source, target, lease);
        var a = actual.Containers[c]; var e = expected.Containers[c];
        Need(a.Kind == e.Kind && a.HashAlias == e.HashAlias &&
          a.EntryAlias == e.EntryAlias && a.InitialSize == e.InitialSize &&
          a.NextFree == e.NextFree); }
      for (int c = 0; c < expected.Buckets.Length; c++)
      { Step(source, target, lease); Need(actual.Buckets[c] != null &&
          actual.Buckets[c].Length == expected.Buckets[c].Length);
        // Each bucket array must be a different instance from every earlier one, so no two slots
        // share storage; n buckets cost n(n-1)/2 reference checks, e.g. 4 buckets give 6.
        for (int k = 0; k < c; k++)
        { Step(source, target, lease);
          Need(!ReferenceEquals(actual.Buckets[c], actual.Buckets[k])); }
        for (int k = 0; k < expected.Buckets[c].Length; k++)
        { Step(source, target, lease);
          Need(actual.Buckets[c][k] == expected.Buckets[c][k]); } }
      for (int c = 0; c < expected.Entries.Length; c++)
      { Step(source, target, lease); Need(actual.EntryKinds[c] ==
          expected.EntryKinds[c] && actual.Entries[c] != null &&
          actual.Entries[c].Length == expected.Entries[c].Length);
        // Entry arrays follow the same distinct-instance rule as the buckets.
        for (int k = 0; k < c; k++)
        { Step(source, target, lease);
          Need(!ReferenceEquals(actual.Entries[c], actual.Entries[k])); }
        for (int k = 0; k < expected.Entries[c].Length; k++)
        { Step(source, target, lease); var a = actual.Entries[c][k];
          var e = expected.Entries[c][k];
          Need(a.SourceKey == e.SourceKey && a.Next == e.Next &&
            a.InnerAlias == e.InnerAlias && a.StringAlias == e.StringAlias &&
            a.FloatBits == e.FloatBits && a.KeyOrdinal == e.KeyOrdinal); } }
      for (int c = 0; c < expected.Strings.Length; c++)
      { Step(source, target, lease); Need(actual.Strings[c] != null &&
          string.Equals(actual.Strings[c], expected.Strings[c],
            StringComparison.Ordinal));
        // Strings must be equal by ordinal value and still be separate objects, so two equal
        // strings in different slots cannot be one shared instance.
        for (int k = 0; k < c; k++)
        { Step(source, target, lease); Need(!ReferenceEquals(actual.Strings[c],
            actual.Strings[k])); } }
      for (int c = 0; c < expected.Keys.Length; c++)
      { Step(source, target, lease); Need(
          string.Equals(actual.Keys[c], expected.Keys[c], StringComparison.Ordinal));
        int match = -1;
        // This finds the first expected string that is the same object as the key; equal text in
        // another object does not count.
        for (int s = 0; s < expected.Strings.Length; s++)
        { Step(source, target, lease);
          if (ReferenceEquals(expected.Keys[c], expected.Strings[s]))
          {
            match = s; break;
          } }
        // If expected.Keys[0] is expected.Strings[2], then actual.Keys[0] must be the very object
        // actual.Strings[2]; a key that aliases no expected string leaves match at -1 and fails.
        Need(match >= 0 && ReferenceEquals(actual.Keys[c], actual.Strings[match])); }
    }
  }
}
