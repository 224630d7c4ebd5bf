/*
 * Records which voxel definition is the environment's default for a frozen content key, and later
 * checks that this link still holds. NativeTreeDefaultValue pairs a key with a source index,
 * always at version 1. NativeTreeDefaultSource holds state assigned through its fields, verifies
 * it in RequireCurrent, and releases its receipt in Dispose.
 */
using System;
using System.Reflection;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    sealed class NativeTreeDefaultValue
    {
        internal readonly int Version,SourceIndex;internal readonly ContentKey Key;
        internal NativeTreeDefaultValue(ContentKey key,int sourceIndex){Version=1;Key=key;SourceIndex=sourceIndex;}
    }
    sealed class NativeTreeDefaultSource:IDisposable
    {
        internal VoxelPlayEnvironment Environment;internal VoxelDefinition Definition;internal VoxelDefinition[] Table;internal IxdeZaPackRuntimeBindings BindingsOwner;
        internal string Key;internal FieldInfo VersionField;internal IDisposable QualReceipt;internal int Index,Count,Version;
        /// <summary>
        /// Adds 24 bytes plus 2 per character plus one extra character, then rounds up to a
        /// multiple of 8. For example, a 5-character key gives 24+12=36, then 43 &amp; ~7 = 40.
        /// </summary>
        internal static long StringBytes(string key){return checked((24L+2L*(key.Length+1L)+7L)&~7L);}
        internal static FieldInfo VersionDescriptor()
        {
            FieldInfo field=typeof(VoxelPlayEnvironment).GetField("voxelDefinitionsVersion",BindingFlags.Public|BindingFlags.Instance|BindingFlags.NonPublic);
            // Accepts only an int field declared on the environment type itself, of the runtime
            // reflection type, with a name of at most 64 characters.
            if(field==null||field.DeclaringType!=typeof(VoxelPlayEnvironment)||field.FieldType!=typeof(int)||field.GetType().FullName!="System.Reflection.RuntimeFieldInfo"||field.Name.Length>64)
                throw new NotSupportedException("TREE default native version descriptor unavailable.");
            return field;
        }
        internal void RequireCurrent(WorldDefinition world,IxdeZaPackRuntimeBindings bindings,FrozenContentRegistry content)
        {
            // Index must lie in 3..Count-1 and point at Definition in the table. The version read
            // by reflection must also equal the captured Version.
            if(Environment==null||!Environment.initialized||!ReferenceEquals(Environment.world,world)||!ReferenceEquals(bindings,BindingsOwner)||
                Definition==null||!ReferenceEquals(Environment.defaultVoxel,Definition)||!ReferenceEquals(Environment.voxelDefinitions,Table)||Table==null||
                Count!=Environment.voxelDefinitionsCount||Count<0||Count>Table.Length||Index<=2||Index>=Count||Definition.index!=Index||
                !ReferenceEquals(Table[Index],Definition)||VersionField==null||(int)VersionField.GetValue(Environment)!=Version)
                throw new InvalidOperationException("TREE default source pointer/table/count/version changed.");
            // Exactly one voxel binding may point at Definition, and its content must be a block
            // definition with the captured key. Zero matches or several matches fail after the
            // loop.
            int matches=0;foreach(VoxelPlay4Binding b in bindings.VoxelBindings)if(ReferenceEquals(b.Definition,Definition)){ContentDeclaration d=content.GetDeclaration(b.Content);if(d.Kind!=ContentKind.BlockDefinition||d.Key.Value!=Key)throw new InvalidOperationException("TREE default source key association changed.");matches++;}
            if(matches!=1)throw new InvalidOperationException("TREE default source frozen binding is missing or ambiguous.");
        }
        /// <summary>
        /// The receipt is disposed once and then nulled, so repeated calls skip it.
        /// </summary>
        public void Dispose(){Environment=null;Definition=null;Table=null;BindingsOwner=null;Key=null;VersionField=null;if(QualReceipt!=null){QualReceipt.Dispose();QualReceipt=null;}}
    }
}
