/*
 * Reads three private fields (hashes, initialsize, nextfree) from two closed FastHashSet types
 * through reflection, after confirming that the runtime layout matches a fixed profile. The static
 * constructor resolves the fields on first use of the class. Qualify separately checks pointer
 * size, struct sizes and per-type field counts. Callers get a kind code from Kind and pass it to
 * Hashes, Initial or Next to pick the outer or inner field set.
 */
using System;
using System.Reflection;

namespace IxdeZa.Bootstrap
{
    /// <summary>Qualified CURRENT closed property container fields and stride.</summary>
    internal static class NativeCurrentPropertyLayout
    {
        /// <summary>
        /// DeclaredOnly limits lookups to members declared on the exact type, so inherited fields
        /// are neither found nor counted.
        /// </summary>
        private const BindingFlags F = BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Outer fields belong to the set of sets, and Inner fields belong to the set of
        /// VoxelProperty.
        /// </summary>
        internal static readonly FieldInfo OuterHashes, OuterInitial, OuterNext;
        internal static readonly FieldInfo InnerHashes, InnerInitial, InnerNext;
        /// <summary>
        /// A NotSupportedException thrown here reaches callers as a TypeInitializationException,
        /// which leaves the whole class unusable.
        /// </summary>
        static NativeCurrentPropertyLayout()
        {
            OuterHashes=Field(typeof(VoxelPlay.FastHashSet<VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>>),"hashes",typeof(int[]));
            OuterInitial=Field(typeof(VoxelPlay.FastHashSet<VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>>),"initialsize",typeof(int));
            OuterNext=Field(typeof(VoxelPlay.FastHashSet<VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>>),"nextfree",typeof(int));
            InnerHashes=Field(typeof(VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>),"hashes",typeof(int[]));
            InnerInitial=Field(typeof(VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>),"initialsize",typeof(int));
            InnerNext=Field(typeof(VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>),"nextfree",typeof(int));
        }
        /// <summary>
        /// Returns the field only if it exists, is an instance field, is declared on exactly this
        /// type, has exactly the expected field type, and is backed by the runtime's own FieldInfo
        /// implementation.
        /// </summary>
        private static FieldInfo Field(Type type,string name,Type expected)
        {
            FieldInfo f=type.GetField(name,F);
            if(f==null||f.IsStatic||f.DeclaringType!=type||f.FieldType!=expected
                ||f.GetType().FullName!="System.Reflection.RuntimeFieldInfo")
                throw new NotSupportedException(
                    "CURRENT property native field profile changed.");
            return f;
        }
        internal static void Qualify()
        {
            // Requires a 64-bit process. Each size is an upper bound, so a struct smaller than its
            // limit still passes.
            if(IntPtr.Size!=8
                || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf
                    <NativePropertyContainer>()>20
                || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf
                    <NativePropertyEntry>()>24
                || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf
                    <VoxelPlay.VoxelProperty>()>16
                || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf
                    <VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>
                        .DictionaryEntry>()>24
                || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf
                    <VoxelPlay.FastHashSet<VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>>
                        .DictionaryEntry>()>16
                || Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf
                    <Integrations.VoxelPlay4.VoxelPlay4PropertyBinding>()>16)
                throw new NotSupportedException(
                    "CURRENT property typed entry stride exceeds payment.");
            // Counts are exact and cover public and non-public instance fields declared on the
            // type itself. A single added or removed field fails the check.
            Check(typeof(VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>),4);
            Check(typeof(VoxelPlay.FastHashSet<VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>>),4);
            Check(typeof(NativeCurrentPropertyValues),8);
            Check(typeof(NativePropertyContainer),5);
            Check(typeof(NativePropertyEntry),6);
            Check(typeof(NativeCurrentPropertySource),20);
            Check(typeof(NativeCurrentPropertyImage),6);
        }
        /// <summary>
        /// Clears the fetched array in the finally block, so it is wiped whether or not a check
        /// throws.
        /// </summary>
        private static void Check(Type type,int expected)
        {
            FieldInfo[] fields=type.GetFields(F);
            try
            {
                if(fields.Length!=expected)
                    throw new NotSupportedException(
                        "CURRENT property closed field count changed: "+type.Name);
                foreach(FieldInfo f in fields)
                    if(f.Name.Length>64
                        || f.GetType().FullName!="System.Reflection.RuntimeFieldInfo")
                        throw new NotSupportedException(
                            "CURRENT property descriptor/name bound changed.");
            }
            finally { Array.Clear(fields,0,fields.Length); }
        }
        /// <summary>
        /// Matches exact types only, so subclasses are rejected. Returns 0 for the set of sets and
        /// 1 for the set of VoxelProperty.
        /// </summary>
        internal static int Kind(object value)
        {
            Type type=value.GetType();
            if(type==typeof(VoxelPlay.FastHashSet<VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>>))
                return 0;
            if(type==typeof(VoxelPlay.FastHashSet<VoxelPlay.VoxelProperty>)) return 1;
            throw new NotSupportedException(
                "CURRENT property container subclass/type unsupported.");
        }
        /// <summary>
        /// Any kind other than 0 selects the inner field. If the kind does not match the object's
        /// type, FieldInfo.GetValue throws ArgumentException.
        /// </summary>
        internal static int[] Hashes(object value,int kind)
        {
            return (int[])(kind==0?OuterHashes:InnerHashes).GetValue(value);
        }
        internal static int Initial(object value,int kind)
        {
            // Unboxes the int read from the field.
            return (int)(kind==0?OuterInitial:InnerInitial).GetValue(value);
        }
        internal static int Next(object value,int kind)
        {
            return (int)(kind==0?OuterNext:InnerNext).GetValue(value);
        }
    }
}
