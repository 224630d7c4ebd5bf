/*
 * Checks by reflection that the chunk and wrapper fields have the expected shape, then keeps a
 * thread-bound snapshot of chunk positions, six neighbour links per chunk and packed state flags.
 * NativeBoundaryLayout validates field layouts, reads and writes neighbours by edge index, packs
 * flags into a byte and tests grid adjacency. NativeCurrentBoundaryImage clones the snapshot
 * arrays, pays for them through a budget reservation and counts open loans. It refuses use after
 * disposal, on another thread or past its expiry timestamp.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    internal static class NativeBoundaryLayout
    {
        internal const long Metadata = 49152L;
        /// <summary>
        /// Adds a 32-byte header to the payload rounded up to a multiple of 8; stride 24 and count
        /// 3 give 72, so 104 bytes, and stride 1 and count 5 give 8, so 40 bytes.
        /// </summary>
        internal static long ArrayBytes(int stride, int count) { return checked(32L + ((((long)stride * count) + 7L) & ~7L)); }
        internal static void Need(bool condition) { if (!(condition)) throw new InvalidOperationException("CURRENT physical boundary identity/value changed."); }
        /// <summary>
        /// Only a plain System.Object instance counts; null or any subclass fails.
        /// </summary>
        internal static bool IsIdentity(object value) { return value != null && value.GetType() == typeof(object); }
        internal static void Qualify()
        {
            // The count starts at 11 and the byte total at 160; each wrapper type then adds its
            // field count, plus 16 bytes and 8 per field, and the totals are checked against 120
            // and 4096 at the end.
            int limit = 11; long bytes = checked((long)(sizeof(long) * 20));
            Type[] types = new Type[] { typeof(NativeCurrentBoundarySource), typeof(NativeCurrentBoundaryImage), typeof(NativeCurrentBoundarySource.PassiveLease), typeof(NativeCurrentBoundaryPrepared) };
            foreach (Type type in types)
            {
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                try
                {
                    limit = checked(limit + fields.Length);
                    bytes = checked(bytes + ((long)sizeof(long) * 2L) + ((long)sizeof(long) * fields.Length));
                    foreach (FieldInfo field in fields)
                    {
                        // Reference-typed fields pass; value-typed fields must be int, long or
                        // bool.
                        if (field.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || field.Name.Length > 64 || field.FieldType.IsPointer ||
                            (field.FieldType.IsValueType && field.FieldType != typeof(int) && field.FieldType != typeof(long) && field.FieldType != typeof(bool)))
                            throw new NotSupportedException("CURRENT boundary wrapper layout unsupported.");
                    }
                }
                finally { Array.Clear(fields, 0, fields.Length); }
            }
            // The six neighbour links must be public instance VoxelChunk fields and the three
            // flags bool fields, all declared on VoxelChunk itself.
            string[] names = new string[] { "top", "bottom", "left", "right", "forward", "back", "needsMeshRebuild", "needsLightCheck", "lightmapIsClear" };
            foreach (string name in names)
            {
                FieldInfo field = typeof(VoxelChunk).GetField(name, BindingFlags.Public | BindingFlags.Instance);
                Type expected = name == "needsMeshRebuild" || name == "needsLightCheck" || name == "lightmapIsClear" ? typeof(bool) : typeof(VoxelChunk);
                if (field == null || field.DeclaringType != typeof(VoxelChunk) || field.IsStatic || field.FieldType != expected || field.GetType().FullName != "System.Reflection.RuntimeFieldInfo") throw new NotSupportedException("CURRENT native boundary layout unsupported.");
            }
            // Vector3d must occupy exactly three doubles, 24 bytes.
            if (limit > 120 || bytes > 4096L || UnsafeUtility.SizeOf<Vector3d>() != sizeof(double) * 3)
                throw new NotSupportedException("CURRENT boundary metadata quote exceeded.");
        }
        internal static FieldInfo ContextField(string name, Type expected)
        {
            // Inherited fields are rejected by the DeclaringType test, and the field type must
            // match exactly, not just be assignable.
            FieldInfo field = typeof(VoxelPlayEnvironment).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null || field.DeclaringType != typeof(VoxelPlayEnvironment) || field.Name != name || field.IsStatic != false || field.FieldType != expected ||
                field.GetType().FullName != "System.Reflection.RuntimeFieldInfo") throw new NotSupportedException("CURRENT boundary context reference descriptor changed.");
            return field;
        }
        /// <summary>
        /// Edge order is 0 top, 1 bottom, 2 left, 3 right, 4 forward; every other index, not only
        /// 5, maps to back.
        /// </summary>
        internal static VoxelChunk Edge(VoxelChunk c, int e) { switch (e) { case 0: return c.top; case 1: return c.bottom; case 2: return c.left; case 3: return c.right; case 4: return c.forward; default: return c.back; } }
        internal static void Edge(VoxelChunk c, int e, VoxelChunk value) { switch (e) { case 0: c.top = value; break; case 1: c.bottom = value; break; case 2: c.left = value; break; case 3: c.right = value; break; case 4: c.forward = value; break; default: c.back = value; break; } }
        /// <summary>
        /// Bit 1 is needsMeshRebuild, 2 needsLightCheck, 4 lightmapIsClear, so rebuild plus clear
        /// lightmap gives 5; the setter ignores higher bits.
        /// </summary>
        internal static byte Flags(VoxelChunk c) { return (byte)((c.needsMeshRebuild ? 1 : 0) | (c.needsLightCheck ? 2 : 0) | (c.lightmapIsClear ? 4 : 0)); }
        internal static void Flags(VoxelChunk c, byte value) { c.needsMeshRebuild = (value & 1) != 0; c.needsLightCheck = (value & 2) != 0; c.lightmapIsClear = (value & 4) != 0; }
        internal static bool Adjacent(Vector3d a, Vector3d b, int e)
        {
            // Uses exact double equality with a 16-unit step: right is +x, left -x, top +y, bottom
            // -y, forward +z, back (5) -z. For an index outside 0 to 5 every offset is zero, so b
            // must equal a.
            double s = 16.0; return b.x == a.x + (e == 3 ? s : e == 2 ? -s : 0.0) && b.y == a.y + (e == 1 ? -s : e == 0 ? s : 0.0) && b.z == a.z + (e == 5 ? -s : e == 4 ? s : 0.0);
        }
    }

    internal sealed class NativeCurrentBoundaryImage : IDisposable
    {
        internal readonly NativeStorageBudget Budget; internal readonly long OriginalEnd; internal readonly object Identity;
        internal Vector3d[] MemberCoordinates; internal int[] MemberEdges; internal byte[] MemberFlags;
        /// <summary>
        /// The private arrays mirror the internal Member arrays, and Check fails if any Member
        /// array has been reassigned.
        /// </summary>
        private Vector3d[] _coordinates; private int[] _edges; private byte[] _flags; private NativeStorageBudget.GrowingReservation _payment; private bool _closed; private int _loans; internal NativeLightingConfigurationImage _lightingConfiguration;
        /// <summary>
        /// Captured at construction; every member except Bytes must then run on this thread.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        internal NativeCurrentBoundaryImage(NativeStorageBudget budget, object identity, long end, NativeStorageBudget.GrowingReservation payment, Vector3d[] positions, int[] edges, byte[] flags)
        { NativeBoundaryLayout.Need(NativeBoundaryLayout.IsIdentity(identity)); Budget = budget; Identity = identity; OriginalEnd = end; _payment = payment; _coordinates = MemberCoordinates = (Vector3d[])positions.Clone(); _edges = MemberEdges = (int[])edges.Clone(); _flags = MemberFlags = (byte[])flags.Clone(); }
        /// <summary>
        /// With n = 2: coordinates 48 give 80, edges 48 give 80, flags 2 give 40, so 49152 + 200 =
        /// 49352.
        /// </summary>
        internal static long Bytes(int n) { return checked(NativeBoundaryLayout.Metadata + NativeBoundaryLayout.ArrayBytes(sizeof(double) * 3, n) + NativeBoundaryLayout.ArrayBytes(sizeof(int), 6 * n) + NativeBoundaryLayout.ArrayBytes(sizeof(byte), n)); }
        /// <summary>
        /// The expiry test runs last, so a state, thread or ownership failure is reported before a
        /// timeout.
        /// </summary>
        internal void Check() { NativeBoundaryLayout.Need(!_closed && _thread == Thread.CurrentThread.ManagedThreadId && _payment != null && NativeBoundaryLayout.IsIdentity(Identity) && MemberCoordinates == _coordinates && MemberEdges == _edges && MemberFlags == _flags); _payment.RequireTransferOwner(Budget); if (_lightingConfiguration != null) _lightingConfiguration.Check(); if (Stopwatch.GetTimestamp() >= OriginalEnd) throw new TimeoutException("CURRENT boundary original expiry elapsed."); }
        internal void Loan() { Check(); _loans = checked(_loans + 1); }
        /// <summary>
        /// Return skips Check, so a loan can still be given back after expiry.
        /// </summary>
        internal void Return() { NativeBoundaryLayout.Need(_thread == Thread.CurrentThread.ManagedThreadId && _loans > 0); _loans--; }
        /// <summary>
        /// Disposal is refused while loans are open. A second call returns early, and the lighting
        /// child is disposed before the arrays and reservation are released.
        /// </summary>
        public void Dispose() { NativeBoundaryLayout.Need(_thread == Thread.CurrentThread.ManagedThreadId && _loans == 0); if (_closed) return; if (_lightingConfiguration != null) { _lightingConfiguration.DisposeOwned(this); _lightingConfiguration = null; } MemberCoordinates = _coordinates = null; MemberEdges = _edges = null; MemberFlags = _flags = null; if (_payment != null) { _payment.Dispose(); _payment = null; } _closed = true; }
        /// <summary>
        /// Lets the attached lighting configuration confirm that it is still the attached child and
        /// that no loans are open before it disposes itself.
        /// </summary>
        internal void RequireConfigurationDisposal(NativeLightingConfigurationImage child) { NativeBoundaryLayout.Need(_thread == Thread.CurrentThread.ManagedThreadId && _loans == 0 && ReferenceEquals(_lightingConfiguration, child)); }
}
}
