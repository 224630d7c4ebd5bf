/*
 * Reads the pending deferred voxel writes of a VoxelPlayEnvironment and works out what they would
 * do, without changing the live chunks. NativeReadyLayout uses reflection to find private fields
 * of the environment, the chunks, the collections and the write records, and checks that
 * descriptors and struct sizes stay within fixed limits. NativeReadyProjectionWork.Project walks
 * the envelope's rows and records chunk metadata and cell snapshots in the envelope as it first
 * needs them. It hands each row to NativeReadyWriteProjection.ProjectRow, which answers NoChange,
 * Unsupported, or a patch of one or two cells. The projected values are written back into the
 * envelope, so each later row sees the results of the rows before it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using VoxelPlay;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Every FieldInfo is looked up once in the static constructor. A missing field throws there,
    /// so the first use of this type fails as a type-initialization error.
    /// </summary>
    internal static class NativeReadyLayout
    {
        internal static readonly FieldInfo Lookup, LookupVersion, DefinitionsVersion;
        /// <summary>
        /// Covers public and non-public instance fields only, so static fields are never found
        /// through Field.
        /// </summary>
        private const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        internal static readonly Type ListType;
        internal static readonly FieldInfo MapRoot, ReadyRoot, CreateRoot, ListSize, ListVersion, ListItems, CreateSize, CreateVersion,
            ReadyArray, ReadyHead, ReadyTail, ReadySize, ReadyVersion,
            Index, Type, Color, Flags, Water, Rotation, Micro,
            Cache, Pool, Playing,
            LightSources, Placeholders, Extra, Properties, MicroGraph,
            MapComparer, CacheComparer;
        static NativeReadyLayout()
        {
            Lookup = NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "lightIntensityByType");
            LookupVersion = NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "lightIntensityLookupVersion");
            DefinitionsVersion = NativeTreeRingLayout.Field(typeof(VoxelPlayEnvironment), "voxelDefinitionsVersion");
            // ListSize, ListVersion and ListItems are read from the list type that
            // NativeDeferredLayout supplies, not from a type named here.
            ListType = NativeDeferredLayout.List; MapRoot = Field(typeof(VoxelPlayEnvironment), "pendingDeferredVoxelWrites");
            ReadyRoot = Field(typeof(VoxelPlayEnvironment), "readyDeferredVoxelWriteHashes");
            CreateRoot = Field(typeof(VoxelPlayEnvironment), "pendingDeferredVoxelWriteChunks");
            ListSize = Field(ListType, "_size"); ListVersion = Field(ListType, "_version"); ListItems = Field(ListType, "_items");
            CreateSize = Field(CreateRoot.FieldType, "_size"); CreateVersion = Field(CreateRoot.FieldType, "_version");
            // These are the private ring-buffer fields of Queue<long>: the backing array, the head
            // and tail positions, the count and the version stamp.
            ReadyArray = Field(typeof(Queue<long>), "_array"); ReadyHead = Field(typeof(Queue<long>), "_head"); ReadyTail = Field(typeof(Queue<long>), "_tail"); ReadySize = Field(typeof(Queue<long>), "_size"); ReadyVersion = Field(typeof(Queue<long>), "_version");
            Index = Field(NativeDeferredLayout.Write, "voxelIndex"); Type = Field(NativeDeferredLayout.Write, "typeIndex"); Color = Field(NativeDeferredLayout.Write, "color");
            Flags = Field(NativeDeferredLayout.Write, "flags"); Water = Field(NativeDeferredLayout.Write, "waterLevel"); Rotation = Field(NativeDeferredLayout.Write, "rotation"); Micro = Field(NativeDeferredLayout.Write, "microVoxels");
            Cache = Field(typeof(VoxelPlayEnvironment), "cachedChunks"); Pool = Field(typeof(VoxelPlayEnvironment), "chunksPool"); Playing = Field(typeof(VoxelPlayEnvironment), "applicationIsPlaying");
            LightSources = Field(typeof(VoxelChunk), "lightSources"); Placeholders = Field(typeof(VoxelChunk), "placeholders"); Extra = Field(typeof(VoxelChunk), "voxelsExtraData"); Properties = Field(typeof(VoxelChunk), "voxelsProperties"); MicroGraph = Field(typeof(VoxelChunk), "microVoxels");
            MapComparer = Field(NativeDeferredLayout.Map, "_comparer"); CacheComparer = Field(typeof(Dictionary<long, CachedChunk>), "_comparer");
        }
        /// <summary>
        /// The exception message includes the missing field name, so a failed lookup tells you
        /// which field is gone.
        /// </summary>
        private static FieldInfo Field(Type t, string n) { return t.GetField(n, F) ?? throw new NotSupportedException("READY pinned field unavailable: " + n); }
        /// <summary>
        /// Unboxes directly, so the field's runtime value must be a boxed int; any other type
        /// throws InvalidCastException.
        /// </summary>
        internal static int Int(FieldInfo f, object owner) { return (int)f.GetValue(owner); }
        /// <summary>
        /// Pointer size and struct size limits are checked on every call. When target is false, the
        /// cached descriptors and the declared field counts of six structs are also checked.
        /// </summary>
        internal static void Qualify(bool target)
        {
            NativeDeferredLayout.Qualify();
            if (!target)
            {
                // Each cached FieldInfo must be the runtime's own RuntimeFieldInfo and have a name
                // of at most 64 characters.
                var named = new FieldInfo[] { Lookup,LookupVersion,DefinitionsVersion,MapRoot,ReadyRoot,CreateRoot,ListSize,ListVersion,ListItems,CreateSize,CreateVersion,ReadyArray,ReadyHead,ReadyTail,ReadySize,ReadyVersion,Index,Type,Color,Flags,Water,Rotation,Micro,Cache,Pool,Playing,LightSources,Placeholders,Extra,Properties,MicroGraph,MapComparer,CacheComparer };
                foreach (var f in named) if (f.GetType().FullName != "System.Reflection.RuntimeFieldInfo" || f.Name.Length > 64) throw new NotSupportedException("READY cached descriptor/name bounds changed.");
                // Clearing only empties this local array; the static fields keep their FieldInfo
                // values.
                Array.Clear(named, 0, named.Length);
            }
            // These are size ceilings, not exact sizes. For example, Voxel may take up to 16 bytes
            // and a write row up to 20.
            if (IntPtr.Size != 8 || UnsafeUtility.SizeOf<NativeReadyHeader>() > 48 || UnsafeUtility.SizeOf<NativeReadySkip>() > 32 || UnsafeUtility.SizeOf<NativeDeferredWriteRow>() > 20 || UnsafeUtility.SizeOf<NativeReadyCell>() > 48 || UnsafeUtility.SizeOf<NativeReadyMetadata>() > 24 || UnsafeUtility.SizeOf<NativeReadyBinding>() > 32 || UnsafeUtility.SizeOf<Voxel>() > 16) throw new NotSupportedException("READY value layouts exceed prepaid strides.");
            if (target) return;
            var values = new Type[] { typeof(NativeReadyHeader),typeof(NativeReadySkip),typeof(NativeReadyCell),typeof(NativeReadyMetadata),typeof(NativeReadyBinding),typeof(NativeReadyWriteEnvelope) };
            // The counts match the types by position: header 10, skip 6, cell 6, metadata 3,
            // binding 3, envelope 7.
            var counts = new int[] { 10,6,6,3,3,7 };
            for (int i=0;i<values.Length;++i)
            {
                // DeclaredOnly leaves out inherited fields, so each count covers only the fields
                // the struct itself declares.
                var fields = values[i].GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fields.Length != counts[i]) throw new NotSupportedException("READY field layout changed.");
                foreach (var f in fields)
                    if (f.Name.Length > 64 || f.GetType().FullName != "System.Reflection.RuntimeFieldInfo") throw new NotSupportedException("READY descriptor profile changed.");
                Array.Clear(fields, 0, fields.Length);
            }
        }
        /// <summary>
        /// Rejects records that carry micro voxels. Flags goes through Convert.ToInt32 so an enum
        /// value converts, while Water and Rotation must be boxed bytes. The key comes from the
        /// caller, not from the record.
        /// </summary>
        internal static NativeDeferredWriteRow Row(object raw,int key) { NativeReadyWriteEnvelope.Need(Micro.GetValue(raw)==null,"micro row unsupported"); return new NativeDeferredWriteRow { Index=Int(Index,raw),Key=key,Flags=Convert.ToInt32(Flags.GetValue(raw)),Color=(UnityEngine.Color32)Color.GetValue(raw),Water=(byte)Water.GetValue(raw),Rotation=(byte)Rotation.GetValue(raw)}; }
    }

    internal static class NativeReadyProjectionWork
    {
        /// <summary>
        /// Finds a chunk by reference identity and returns its first position. The clock is checked
        /// on every step, and a chunk that is not found throws.
        /// </summary>
        internal static int Alias(VoxelChunk[] aliases,VoxelChunk chunk,NativeTreeModelImage clock) { for (int i=0;i<aliases.Length;++i){clock.Check(false); if(ReferenceEquals(aliases[i],chunk)) return i;} throw new InvalidOperationException("READY physical alias unavailable."); }
        /// <summary>
        /// Returns the metadata slot for an alias. A new slot is added at Header.U only while
        /// capturing and while the array has room. Initial and Projected start out equal.
        /// </summary>
        private static int Meta(NativeReadyWriteEnvelope e,int alias,VoxelChunk chunk,bool capture,NativeTreeModelImage clock)
        {
            for(int i=0;i<e.Header.U;++i){clock.Check(false); if(e.Metadata[i].Alias==alias)return i;}
            NativeReadyWriteEnvelope.Need(capture&&e.Header.U<e.Metadata.Length,"new metadata dependency after capture");
            int n=e.Header.U++; var m=NativeReadyWriteEnvelope.Meta(chunk,alias);
            e.Metadata[n]=new NativeReadyMetadata{Alias=alias,Initial=m,Projected=m}; return n;
        }
        /// <summary>
        /// Same pattern as Meta, keyed by the pair (alias, index) and counted by Header.A. It
        /// snapshots the live voxel and its definition key.
        /// </summary>
        private static int Cell(NativeReadyWriteEnvelope e,int alias,int index,VoxelChunk chunk,bool capture,VoxelDefinition[] definitions,NativeTreeModelImage clock)
        {
            for(int i=0;i<e.Header.A;++i){clock.Check(false); if(e.Cells[i].Alias==alias&&e.Cells[i].Index==index)return i;}
            NativeReadyWriteEnvelope.Need(capture&&e.Header.A<e.Cells.Length,"new cell dependency after capture");
            int n=e.Header.A++; var v=chunk.voxels[index]; int key=e.Key(v.typeIndex,definitions,clock);
            e.Cells[n]=new NativeReadyCell{Alias=alias,Index=index,Initial=v,Projected=v,InitialKey=key,ProjectedKey=key}; return n;
        }
        /// <summary>
        /// With a definitions array, the key indexes it directly. Without one, the key goes through
        /// the binding's recorded definition index into env.voxelDefinitions.
        /// </summary>
        private static VoxelDefinition Definition(NativeReadyWriteEnvelope e,int key,VoxelPlayEnvironment env,VoxelDefinition[] definitions)
        {
            if(definitions!=null)return definitions[key];
            int index=e.Bindings[key].Facts.Index;return env.voxelDefinitions[index];
        }
        private static NativeReadyWriteDefinitionFacts Old(NativeReadyWriteEnvelope e,Voxel value,VoxelPlayEnvironment env,VoxelDefinition[] definitions,NativeTreeModelImage clock)
        {
            // A typeIndex of 2 or less is given built-in valid facts without looking up a
            // definition, so its Light stays at the default 0.
            if(value.typeIndex<=2)return new NativeReadyWriteDefinitionFacts{Index=value.typeIndex,Valid=true};
            return NativeReadyWriteEnvelope.Facts(Definition(e,e.Key(value.typeIndex,definitions,clock),env,definitions));
        }
        internal static void Project(NativeReadyWriteEnvelope e,VoxelPlayEnvironment env,VoxelChunk[] aliases,VoxelDefinition[] definitions,NativeTreeModelImage clock,byte[] lookup,NativeRootTreeRingInputFence source,bool capture)
        {
            for(int item=0;item<e.Header.L;++item)
            {
                clock.Check(false); var row=e.Rows[item];
                // Rows with an index outside 0..4095 are skipped quietly here, before any metadata
                // or cell is recorded.
                if(row.Index<0||row.Index>=4096)continue;
                NativeReadyWriteEnvelope.Need(row.Key>=0&&row.Key<e.Header.K,"active row has no stable definition");
                var td=Definition(e,row.Key,env,definitions); NativeReadyWriteEnvelope.Need(td!=null,"active definition disappeared");
                var facts=NativeReadyWriteEnvelope.Facts(td);
                // The live definition must still match the facts bound at capture; the last
                // argument says whether no definitions array was passed.
                NativeReadyWriteEnvelope.Need(NativeReadyWriteEnvelope.SameFacts(facts,e.Bindings[row.Key].Facts,definitions==null),"actual definition fields changed");
                int root=e.Header.SelectedAlias; var rootChunk=aliases[root];
                int rootMeta=Meta(e,root,rootChunk,capture,clock);
                var rm=e.Metadata[rootMeta];
                var action=(DeferredVoxelWriteFlags)row.Flags;
                // This row is skipped before Cell runs, so a skipped row adds no cell dependency.
                // ProjectRow would also give NoChange in this case.
                if((action&DeferredVoxelWriteFlags.DontOverrideOriginalChunk)!=0&&rm.Projected.Modified) continue;
                int rootCell=Cell(e,root,row.Index,rootChunk,capture,definitions,clock);
                var re=e.Cells[rootCell];
                var rc=new NativeReadyWriteCell{Alias=root,Index=row.Index,Value=re.Projected};
                // SupportedDefinition and PreviousEmitterZero are always set true here.
                // GlobalIllumination counts only while the application is playing.
                var proof=new NativeReadyWriteProof{SupportedDefinition=true,PreviousEmitterZero=true,CachedEmitterZero=true,RootMicroAbsent=!rootChunk.usesMicroVoxels&&rootChunk.microVoxels==null,GlobalIllumination=(bool)NativeReadyLayout.Playing.GetValue(env)&&env.globalIllumination};
                // This is true only if all five chunk graphs (light sources, placeholders, extra
                // data, properties, micro voxels) are null.
                proof.ClearEmptyGraphs=NativeReadyLayout.LightSources.GetValue(rootChunk)==null&&NativeReadyLayout.Placeholders.GetValue(rootChunk)==null&&NativeReadyLayout.Extra.GetValue(rootChunk)==null&&NativeReadyLayout.Properties.GetValue(rootChunk)==null&&NativeReadyLayout.MicroGraph.GetValue(rootChunk)==null;
                // Applies to an occupied cell outside ClearLightSources. A null lookup, an
                // out-of-range type or a non-zero entry sets it false, which ProjectRow reports as
                // an Unsupported emitter, so Project throws.
                if(rc.Value.typeIndex>2&&(action&DeferredVoxelWriteFlags.ClearLightSources)==0) proof.CachedEmitterZero=lookup!=null&&rc.Value.typeIndex<lookup.Length&&lookup[rc.Value.typeIndex]==0;
                // The first pass strips AffectAboveAndBelow, so it decides the root cell alone.
                // The cell below is resolved only if that pass changes something.
                var req=new NativeReadyWriteRow{Index=row.Index,DefinitionKey=row.Key,Color=row.Color,Flags=row.Flags&~(int)DeferredVoxelWriteFlags.AffectAboveAndBelow,Water=row.Water,Rotation=row.Rotation};
                var oldFacts=Old(e,rc.Value,env,definitions,clock);
                // The default bottom cell and metadata, plus bc and bmi at -1, mean no bottom cell
                // is involved until the branch below sets them.
                var rr=new NativeReadyWriteCell(); NativeReadyWriteMetadata br=new NativeReadyWriteMetadata(); int bc=-1,bmi=-1;
                var result=NativeReadyWriteProjection.ProjectRow(req,rc,rr,rm.Projected,br,oldFacts,facts,proof,td);
                // An Unsupported result aborts the whole projection, while NoChange only skips
                // this row.
                if(result.Decision==NativeReadyWriteDecision.Unsupported) throw new InvalidOperationException("READY unsupported reached branch: "+result.Reason);
                if(result.Decision==NativeReadyWriteDecision.NoChange)continue;
                // ProjectRow already rejects ClearColorizationEmitters and returns early for
                // ClearLightSources, so this branch runs only for plain placement.
                if((action&DeferredVoxelWriteFlags.AffectAboveAndBelow)!=0&&(action&(DeferredVoxelWriteFlags.ClearLightSources|DeferredVoxelWriteFlags.ClearColorizationEmitters))==0)
                {
                    // For an index of 256 or more, the cell below is in the same chunk at
                    // index-256: for example, 300 becomes 44. For a lower index it is in the
                    // bottom chunk at index+3840: for example, 10 becomes 3850.
                    VoxelChunk bottom=row.Index>=256?rootChunk:rootChunk.bottom; int ba=-1;
                    // While capturing with a source fence, the bottom chunk is registered through
                    // the source. Otherwise it must already be among the aliases, or Alias throws.
                    if(bottom!=null){NativeReadyWriteEnvelope.Need(bottom,"destroyed physical bottom");ba=source!=null&&capture?source.IncludeReadyAlias(bottom):Alias(aliases,bottom,clock);}
                    // For rows in the lowest layer, capture records the bottom alias, or -1 if
                    // there is no bottom chunk. A replay requires the same value.
                    if(row.Index<256){if(capture)e.Header.ReadyRoot=ba;else NativeReadyWriteEnvelope.Need(e.Header.ReadyRoot==ba,"physical bottom pointer changed");}
                    if(ba>=0)
                    {
                        bmi=Meta(e,ba,bottom,capture,clock); br=e.Metadata[bmi].Projected; proof.BottomPresent=true;
                        // A bottom cell is recorded only in the same chunk or in an unmodified
                        // bottom chunk. This matches ProjectRow, which otherwise returns the
                        // root-only result.
                        if(row.Index>=256||!br.Modified)
                        {
                            bc=Cell(e,ba,row.Index>=256?row.Index-256:row.Index+3840,bottom,capture,definitions,clock);
                            rr=new NativeReadyWriteCell{Alias=ba,Index=e.Cells[bc].Index,Value=e.Cells[bc].Projected};
                            proof.BottomMicroAbsent=!bottom.usesMicroVoxels&&bottom.microVoxels==null;
                        }
                    }
                    // The second pass restores the full flags so that ProjectRow can add the
                    // bottom patch.
                    req.Flags=row.Flags;
                    result=NativeReadyWriteProjection.ProjectRow(req,rc,rr,rm.Projected,br,oldFacts,facts,proof,td);
                    if(result.Decision==NativeReadyWriteDecision.Unsupported) throw new InvalidOperationException("READY unsupported bottom branch: "+result.Reason);
                }
                // The projected key is recomputed from the new type, so later rows look up
                // definitions for what this row placed.
                re.Projected=result.First.Voxel; re.ProjectedKey=e.Key(re.Projected.typeIndex,definitions,clock); e.Cells[rootCell]=re;
                rm.Projected=result.RootMetadata; e.Metadata[rootMeta]=rm;
                // A second patch always targets bc. Bottom metadata changes only when mask bit 2
                // is set, which ProjectRow does only for a bottom cell in another chunk.
                if(result.Count==2){var be=e.Cells[bc];be.Projected=result.Second.Voxel;be.ProjectedKey=e.Key(be.Projected.typeIndex,definitions,clock);e.Cells[bc]=be; if((result.MetadataMask&2)!=0){var bm=e.Metadata[bmi];bm.Projected=result.BottomMetadata;e.Metadata[bmi]=bm;}}
            }
        }
    }

    internal static class NativeReadyWriteProjection
    {
        /// <summary>
        /// Any flag bit outside this set makes ProjectRow return Unsupported(Flags).
        /// </summary>
        const int KnownFlags=(int)(DeferredVoxelWriteFlags.OnlyPlaceIfTargetIsEmpty|DeferredVoxelWriteFlags.OnlyPlaceIfSourceIsEmpty|DeferredVoxelWriteFlags.OnlyPlaceIfCurrentSourceIsInVoxels|DeferredVoxelWriteFlags.AlwaysRebuildMesh|DeferredVoxelWriteFlags.DontUpdateMesh|DeferredVoxelWriteFlags.DontCheckAdjacentNodes|DeferredVoxelWriteFlags.SpareInvisibleEntities|DeferredVoxelWriteFlags.AffectAboveAndBelow|DeferredVoxelWriteFlags.DontOverrideOriginalChunk|DeferredVoxelWriteFlags.ClearLightSources|DeferredVoxelWriteFlags.ClearColorizationEmitters);
        /// <summary>
        /// Has no side effects: it only reads its inputs and returns a decision, a reason, up to
        /// two cell patches and the updated metadata.
        /// </summary>
        internal static NativeReadyWriteResult ProjectRow(in NativeReadyWriteRow row,in NativeReadyWriteCell root,in NativeReadyWriteCell bottom,in NativeReadyWriteMetadata rootMeta,in NativeReadyWriteMetadata bottomMeta,in NativeReadyWriteDefinitionFacts oldFacts,in NativeReadyWriteDefinitionFacts newFacts,in NativeReadyWriteProof proof,VoxelDefinition transientDefinition)
        {
            // The order of checks matters. An invalid index, invalid facts or a modified-chunk
            // guard give NoChange, before unknown flags or an alias mismatch give Unsupported.
            if(row.Index<0||row.Index>4095)return Stop(false,NativeReadyWriteReason.Invalid);
            if(!newFacts.Valid||newFacts.Index<0||newFacts.Index>65535)return Stop(false,NativeReadyWriteReason.Definition);
            var action=(DeferredVoxelWriteFlags)row.Flags;
            if((action&DeferredVoxelWriteFlags.DontOverrideOriginalChunk)!=0&&rootMeta.Modified)return Stop(false,NativeReadyWriteReason.Modified);
            if((row.Flags&~KnownFlags)!=0||row.Reserved!=0)return Stop(true,NativeReadyWriteReason.Flags);
            if(root.Index!=row.Index||root.Alias!=rootMeta.Alias)return Stop(true,NativeReadyWriteReason.Alias);
            var voxel=root.Value;
            // To clear light sources, the cell must be occupied, the chunk graphs must be empty
            // and the old definition must be a matching non-emitter. The cleared voxel gets 0 with
            // global illumination, otherwise 15.
            if((action&DeferredVoxelWriteFlags.ClearLightSources)!=0)
            {
                if(voxel.typeIndex<=2)return Stop(false,NativeReadyWriteReason.Empty);
                if(!proof.ClearEmptyGraphs)return Stop(true,NativeReadyWriteReason.Clear);
                if(!OldMatches(voxel,oldFacts)||oldFacts.Light!=0||!proof.PreviousEmitterZero)return Stop(true,NativeReadyWriteReason.Emitter);
                voxel.Clear(proof.GlobalIllumination?(byte)0:(byte)15);
                var change=rootMeta;change.Rebuild=true;return One(root,voxel,change,bottomMeta);
            }
            // Clearing colorization emitters is never projected.
            if((action&DeferredVoxelWriteFlags.ClearColorizationEmitters)!=0)return Stop(true,NativeReadyWriteReason.Colorize);
            if((action&DeferredVoxelWriteFlags.OnlyPlaceIfTargetIsEmpty)!=0&&!voxel.isEmpty)return Stop(false,NativeReadyWriteReason.EmptyOnly);
            // This passes if the target is empty or already holds the new type, and gives NoChange
            // otherwise.
            if((action&DeferredVoxelWriteFlags.OnlyPlaceIfSourceIsEmpty)!=0&&!voxel.isEmpty
                &&voxel.typeIndex!=newFacts.Index)return Stop(false,NativeReadyWriteReason.EmptyOrSame);
            // The check applies only when the cell's opaque is 15 or more. In that case the old
            // facts must match, and a render code other than 3 gives NoChange.
            if((action&DeferredVoxelWriteFlags.OnlyPlaceIfCurrentSourceIsInVoxels)!=0
                &&voxel.opaque>=15){if(!OldMatches(voxel,oldFacts))return Stop(true,NativeReadyWriteReason.Definition);if((byte)oldFacts.Render!=3)return Stop(false,NativeReadyWriteReason.NonSolidOrCutout);}
            // An occupied target must have matching old facts and zero light, or the row is
            // Unsupported.
            if(voxel.typeIndex>2){if(!OldMatches(voxel,oldFacts)||oldFacts.Light!=0||!proof.PreviousEmitterZero)return Stop(true,NativeReadyWriteReason.Emitter);}
            if(!proof.CachedEmitterZero||newFacts.Light!=0)return Stop(true,NativeReadyWriteReason.Emitter);
            if((action&DeferredVoxelWriteFlags.DontUpdateMesh)!=0||row.MicroKind!=0||newFacts.UsesMicro||!proof.RootMicroAbsent)return Stop(true,NativeReadyWriteReason.Micro);
            if(newFacts.Smooth||!proof.SupportedDefinition)return Stop(true,NativeReadyWriteReason.Smooth);
            if(!DefinitionMatches(transientDefinition,newFacts))return Stop(true,NativeReadyWriteReason.Definition);
            // The rotation is applied only if it is non-zero and both the definition and its
            // render type allow texture rotation. The water level is set only when it is above
            // zero.
            voxel.Set(transientDefinition,row.Color);Rotate(ref voxel,row.Rotation,transientDefinition);
            if(row.Water>0)voxel.SetWaterLevel(row.Water);
            var meta=rootMeta;
            if((action&DeferredVoxelWriteFlags.DontCheckAdjacentNodes)!=0)meta.AllowTrees=false;
            if((action&DeferredVoxelWriteFlags.SpareInvisibleEntities)!=0)meta.Above=true;
            meta.Rebuild=true;
            var result=One(root,voxel,meta,bottomMeta);
            // This is always the exit for Project's first pass, because that pass strips
            // AffectAboveAndBelow.
            if((action&DeferredVoxelWriteFlags.AffectAboveAndBelow)==0)return result;
            bool rowBottom=row.Index>=256;
            // For a bottom cell in another chunk that is absent or already modified, only the root
            // change is kept.
            if(!rowBottom&&(!proof.BottomPresent||bottomMeta.Modified))return result;
            int expected=rowBottom?row.Index-256:row.Index+3840;
            // A same-chunk bottom must share the root's alias, and any bottom cell must sit at the
            // expected index.
            if(bottom.Index!=expected||bottom.Alias!=bottomMeta.Alias||(rowBottom&&bottom.Alias!=root.Alias))return Stop(true,NativeReadyWriteReason.Alias);
            if(!proof.BottomMicroAbsent)return Stop(true,NativeReadyWriteReason.Micro);
            // An occupied cell below is left alone, and the root-only result stands.
            if(bottom.Value.typeIndex>2)return result;
            var value=bottom.Value;value.Set(transientDefinition,row.Color);Rotate(ref value,row.Rotation,transientDefinition);
            result.Second=Patch(bottom,value);result.Count=2;
            // Only a bottom cell in another chunk gets its own metadata change. A same-chunk
            // bottom is covered by the root metadata.
            if(!rowBottom)
            {
                var change=bottomMeta;change.Rebuild=true;if((action&DeferredVoxelWriteFlags.SpareInvisibleEntities)!=0)change.Above=true;
                result.BottomMetadata=change;result.MetadataMask|=2;
            }
            return result;
        }
        /// <summary>
        /// Old facts count as matching only if they are valid and name the voxel's current type.
        /// </summary>
        static bool OldMatches(in Voxel value,in NativeReadyWriteDefinitionFacts facts){return facts.Valid&&facts.Index==value.typeIndex;}
        /// <summary>
        /// Compares every fact field with the live definition, so any change since binding makes
        /// the row Unsupported.
        /// </summary>
        static bool DefinitionMatches(VoxelDefinition value,in NativeReadyWriteDefinitionFacts facts)
        {
            return value!=null&&value.index==facts.Index&&(int)value.renderType==facts.Render&&value.opaque==facts.Opaque
                &&value.height==facts.Height&&value.lightIntensity==facts.Light&&value.allowsTextureRotation==facts.AllowsRotation
                &&value.usesMicroVoxels==facts.UsesMicro&&(value.smoothGeometry!=SmoothGeometryMode.Disabled)==facts.Smooth;
        }
        static void Rotate(ref Voxel value,byte rotation,VoxelDefinition definition)
        {
            if(rotation!=0&&definition.allowsTextureRotation&&definition.renderType.supportsTextureRotation())value.SetTextureRotation(rotation);
        }
        /// <summary>
        /// The flag chooses between Unsupported, which Project turns into an exception, and
        /// NoChange, which Project skips.
        /// </summary>
        static NativeReadyWriteResult Stop(bool unsupported,NativeReadyWriteReason reason)
        {return new NativeReadyWriteResult{Decision=unsupported?NativeReadyWriteDecision.Unsupported:NativeReadyWriteDecision.NoChange,Reason=reason};}
        static NativeReadyWritePatch Patch(in NativeReadyWriteCell cell,in Voxel value)
        {return new NativeReadyWritePatch{Alias=cell.Alias,Index=cell.Index,Voxel=value,Changed=true};}
        /// <summary>
        /// Starts a single-cell result with mask bit 1. The bottom metadata passes through
        /// unchanged until bit 2 is set.
        /// </summary>
        static NativeReadyWriteResult One(in NativeReadyWriteCell cell,in Voxel value,in NativeReadyWriteMetadata root,in NativeReadyWriteMetadata bottom)
        {return new NativeReadyWriteResult{Decision=NativeReadyWriteDecision.Projected,Count=1,First=Patch(cell,value),RootMetadata=root,BottomMetadata=bottom,MetadataMask=1};}
    }
}
