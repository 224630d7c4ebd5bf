/*
 * Turns a captured property value image into live VoxelPlay FastHashSet containers for one child
 * environment, then keeps checking that those containers stay exactly as built. Create runs the
 * steps in a fixed order: it checks this class's field layout, then copies and validates the image
 * into _expected. It then rebases inner entries onto the target's runtime key IDs into _rebased,
 * builds the native sets from _rebased and verifies them once. Each step charges an estimated byte
 * cost to a growing storage reservation before it allocates, and nearly every loop iteration calls
 * Passive, so a thread, ownership or deadline change aborts work mid-way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// Owns one storage reservation, one child environment and two value images; it must be used
    /// from the thread that constructed it, and Release must come before Dispose.
    /// </summary>
    internal sealed class NativePreparedMemberProperties : IDisposable
    {
        /// <summary>
        /// Per member, the root outer set built from _rebased, or null where the member root is -1;
        /// RequireCurrentCore checks these slots still reference the built containers.
        /// </summary>
        internal FastHashSet<FastHashSet<VoxelProperty>>[] Properties;
        /// <summary>
        /// The child environment and the world it had at creation; Passive requires the child to
        /// stay initialized, on this same world, and its owner.
        /// </summary>
        private VoxelPlayEnvironment _child;
        private WorldDefinition _world;
        /// <summary>
        /// Charges accumulate here through Add and are returned when DropFailed disposes the
        /// reservation.
        /// </summary>
        private NativeStorageBudget.GrowingReservation _storage;
        /// <summary>
        /// Validated deep copy of the source image with the original source keys; RequireImage and
        /// RequireLogicalCore compare against it.
        /// </summary>
        private NativeCurrentPropertyValues _expected;
        /// <summary>
        /// Copy of _expected whose inner entries carry target runtime IDs, re-chained into the
        /// buckets those IDs hash to; it shares the container, root, kind, key and string tables
        /// with _expected.
        /// </summary>
        private NativeCurrentPropertyValues _rebased;
        /// <summary>
        /// Indexed by key ordinal: the runtime ID of the single binding whose key equals that
        /// ordinal's stable key.
        /// </summary>
        private int[] _runtimeIds;
        /// <summary>
        /// Native objects parallel to the container and entry tables of _rebased; containers that
        /// share an entry alias share one entries array object.
        /// </summary>
        private object[] _containers, _entries;
        /// <summary>
        /// Bucket arrays installed into the native sets, one per bucket alias, so aliasing
        /// containers share one array.
        /// </summary>
        private int[][] _hashes;
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Stopwatch timestamp at which Passive starts throwing TimeoutException: the earlier of
        /// the source image expiry and the shared deadline.
        /// </summary>
        private long _end;
        private bool _released, _closed;
        /// <summary>
        /// Number of RequireCurrentPrepaid calls still paid for.
        /// </summary>
        private int _passiveCredits;
        /// <summary>
        /// Runs only the context and deadline check, for callers stepping through an export.
        /// </summary>
        internal void RequireExportStep(){Passive();}
        /// <summary>
        /// Compares the given image with _expected, calling image.Check before and after so a
        /// change during the comparison is caught too.
        /// </summary>
        internal void RequireImage(NativeCurrentPropertyImage image)
        {
            if(image==null)throw new InvalidOperationException("CURRENT property export descriptor missing."); image.Check();
            NativeCurrentPropertyComparison.Require(image,_expected,null,this); image.Check();
        }
        /// <summary>
        /// Non-composed images must carry no micro entries; composed ones may.
        /// </summary>
        internal void RequireLogical(int member,VoxelPlay4ChunkCodec.StableChunkImage logical){RequireLogicalCore(member,logical,false);}
        internal void RequireLogicalComposed(int member,VoxelPlay4ChunkCodec.StableChunkImage logical){RequireLogicalCore(member,logical,true);}
        /// <summary>
        /// Proves a logical chunk image lists exactly the cells and values the member's outer set
        /// holds in _expected. Each reachable outer entry must match one cell by voxel index and
        /// each of its inner entries one value by key, and both counts must agree, so extra logical
        /// cells or values also fail.
        /// </summary>
        private void RequireLogicalCore(int member,VoxelPlay4ChunkCodec.StableChunkImage logical,bool composed)
        {
            Passive(); var e=_expected; if(logical==null||(!composed&&logical.Micro.Count!=0)||member<0||member>=e.MemberRoots.Length)
                throw new InvalidOperationException("CURRENT property logical member/micro profile invalid.");
            // A root of -1 means the member has no set, so the logical image must then hold zero
            // properties.
            int root=e.MemberRoots[member]; int seen=0;
            if(root>=0)
            {
                NativePropertyContainer c=e.Containers[root]; var hashes=e.Buckets[c.HashAlias]; var entries=e.Entries[c.EntryAlias];
                // Walks every bucket chain of the outer set; -1 ends a chain.
                for(int i=0;i<hashes.Length;i++)for(int n=hashes[i];n!=-1;n=entries[n].Next)
                {
                    // cells stores the matching index plus one, so 0 means no match and a second
                    // match throws; a match at q=2 gives cells=3 and reads Properties[2].
                    Passive(); NativePropertyEntry entry=entries[n]; int cells=0; for(int q=0;q<logical.Properties.Count;q++){Passive();if(logical.Properties[q].VoxelIndex==entry.SourceKey){if(cells!=0)throw new InvalidOperationException("CURRENT property logical cell duplicated.");cells=q+1;}}
                    if(cells==0)throw new InvalidOperationException("CURRENT property logical cell missing from payload."); List<VoxelPlay4ChunkCodec.PropertyValue> logicalValues=logical.Properties[cells-1].Values; int values=0;
                    var inner=e.Containers[entry.InnerAlias]; var ih=e.Buckets[inner.HashAlias]; var ie=e.Entries[inner.EntryAlias];
                    for(int j=0;j<ih.Length;j++)for(int m=ih[j];m!=-1;m=ie[m].Next)
                    {
                        Passive(); NativePropertyEntry value=ie[m]; int matches=0;
                        for(int q=0;q<logicalValues.Count;q++){Passive();VoxelPlay4ChunkCodec.PropertyValue lv=logicalValues[q];
                            // Floats compare by bit pattern, so different NaN payloads or -0
                            // versus 0 count as different; strings compare ordinally, with
                            // StringAlias -1 meaning null.
                            if(lv.Key.Value==e.Keys[value.KeyOrdinal]){if(BitConverter.SingleToInt32Bits(lv.FloatValue)!=value.FloatBits||
                                    !string.Equals(lv.StringValue,value.StringAlias<0?null:e.Strings[value.StringAlias],StringComparison.Ordinal))
                                    throw new InvalidOperationException("CURRENT property logical value differs from physical image."); matches++;}}
                        // Each native key must appear exactly once among the logical values.
                        if(matches!=1)throw new InvalidOperationException("CURRENT property logical key missing/duplicated."); values++;
                    }
                    // Since every native value matched once, equal counts mean the logical list
                    // has no extra keys.
                    if(logicalValues.Count!=values)throw new InvalidOperationException("CURRENT property logical value cardinality differs."); seen++;
                }
            }
            if(logical.Properties.Count!=seen)throw new InvalidOperationException("CURRENT property logical cell cardinality differs.");
        }
        /// <summary>
        /// Builds _rebased from _expected. Every entry slot is validated, reachable or not, and
        /// inner entries with a key ordinal get SourceKey replaced by the runtime ID. Inner chains
        /// are then rebuilt into the buckets the new keys select, while outer chains keep their
        /// links because voxel indexes do not change.
        /// </summary>
        private void Rebase()
        {
            // Charges for the cloned bucket and entry arrays before cloning them.
            var e=_expected; long bytes=checked(208+9L*(e.Buckets.Length+e.Entries.Length));
            foreach(int[] b in e.Buckets)bytes=checked(bytes+32+4L*b.Length); foreach(var es in e.Entries)bytes=checked(bytes+32+24L*es.Length); _storage.Add(bytes);
            // Only Buckets and Entries are cloned; the other tables are the same array objects as
            // in _expected.
            _rebased=new NativeCurrentPropertyValues{Version=1,Containers=e.Containers,MemberRoots=e.MemberRoots,EntryKinds=e.EntryKinds,Keys=e.Keys,Strings=e.Strings,Buckets=new int[e.Buckets.Length][],Entries=new NativePropertyEntry[e.Entries.Length][]};
            // These mark bucket and entry arrays already rebased for an earlier container, so
            // aliasing containers can be checked for agreement and unused arrays detected.
            var shared=new bool[e.Buckets.Length]; var sharedEntries=new bool[e.Entries.Length]; try
            {
                for(int i=0;i<e.Buckets.Length;i++)_rebased.Buckets[i]=(int[])e.Buckets[i].Clone();
                for(int i=0;i<e.Entries.Length;i++)
                {
                    Passive();_rebased.Entries[i]=(NativePropertyEntry[])e.Entries[i].Clone();
                    // Inner entries need no InnerAlias, a string alias and key ordinal of -1 or in
                    // range, and SourceKey -1 when the key ordinal is -1. v is a copy, so the
                    // rewritten SourceKey reaches _rebased only through the assignment after the
                    // checks.
                    for(int j=0;j<e.Entries[i].Length;j++){Passive();NativePropertyEntry v=e.Entries[i][j];
                        // Outer entries name either no inner set (-1) or a kind-1 container, and
                        // keep the inner-only fields at their empty values.
                        if(e.EntryKinds[i]==0){if(v.InnerAlias<-1||v.InnerAlias>=e.Containers.Length||(v.InnerAlias>=0&&e.Containers[v.InnerAlias].Kind!=1)||v.StringAlias!=-1||v.KeyOrdinal!=-1||v.FloatBits!=0)throw new InvalidOperationException("CURRENT property outer entry image invalid.");}
                        else{if(v.InnerAlias!=-1||v.StringAlias<-1||v.StringAlias>=e.Strings.Length||v.KeyOrdinal<-1||v.KeyOrdinal>=_runtimeIds.Length||(v.KeyOrdinal==-1&&v.SourceKey!=-1))throw new InvalidOperationException("CURRENT property inner entry image invalid.");if(v.KeyOrdinal>=0)v.SourceKey=_runtimeIds[v.KeyOrdinal];}
                        _rebased.Entries[i][j]=v;}
                }
                for(int c=0;c<e.Containers.Length;c++){
                    // CopyImage made bucket and entry arrays equal in length, so size serves both;
                    // the scratch arrays are charged before they are allocated.
                    Passive();NativePropertyContainer q=e.Containers[c]; int size=e.Buckets[q.HashAlias].Length; _storage.Add(checked(128L+13L*size));
                    // sh holds new bucket heads, st new next links per slot, tl the current tail
                    // per new bucket, and seen the slots already visited.
                    var seen=new bool[size];int[] sh=new int[size],st=new int[size],tl=new int[size];
                    try{
                    // Slots no chain reaches keep their original Next, because st starts as a copy
                    // of it.
                    for(int b=0;b<size;b++){Passive();sh[b]=tl[b]=-1;st[b]=e.Entries[q.EntryAlias][b].Next;}
                    for(int b=0;b<size;b++){
                        // Each chain entry must lie below NextFree, be visited once across all
                        // buckets, which catches cycles and merged chains, and sit in bucket
                        // (SourceKey & int.MaxValue) % size under its original key. Outer entries
                        // need a voxel index in 0..4095 and a non-empty inner set, and inner
                        // entries need a bound key.
                        Passive();int n=e.Buckets[q.HashAlias][b];
                        while(n!=-1){Passive();if(n<0||n>=q.NextFree||seen[n])throw new InvalidOperationException("CURRENT property image reachability cycle/duplicate/out-of-range.");seen[n]=true;NativePropertyEntry v=e.Entries[q.EntryAlias][n],p=_rebased.Entries[q.EntryAlias][n];if(((v.SourceKey&int.MaxValue)%size)!=b)throw new InvalidOperationException("CURRENT property source bucket/key placement invalid."); if(q.Kind==0&&(v.SourceKey<0||v.SourceKey>=4096||v.InnerAlias<0||e.Containers[v.InnerAlias].NextFree==0))throw new InvalidOperationException("CURRENT reachable property cell is invalid/empty.");if(q.Kind!=0&&v.KeyOrdinal<0)throw new InvalidOperationException("CURRENT reachable property key has no stable binding.");
                            // Outer chains are kept unchanged. Each inner entry is appended to the
                            // tail of the bucket its runtime ID selects, keeping traversal order;
                            // with size 4, runtime ID 6 lands in bucket 2.
                            if(q.Kind==0){sh[b]=e.Buckets[q.HashAlias][b];st[n]=v.Next;}else{int t=(p.SourceKey&int.MaxValue)%size;if(tl[t]<0)sh[t]=n;else st[tl[t]]=n;tl[t]=n;st[n]=-1;}n=v.Next;}
                    }
                    // A bucket or entry array already rebased for another container must come out
                    // identical here, or the two containers would disagree about it.
                    for(int b=0;b<size;b++){Passive();if(shared[q.HashAlias]&&_rebased.Buckets[q.HashAlias][b]!=sh[b])throw new InvalidOperationException("CURRENT property shared bucket alias cannot be rebased coherently.");
                        if(sharedEntries[q.EntryAlias]&&_rebased.Entries[q.EntryAlias][b].Next!=st[b])throw new InvalidOperationException("CURRENT property shared entry alias cannot be rebased coherently.");}
                    Array.Copy(sh,_rebased.Buckets[q.HashAlias],size);
                    for(int b=0;b<size;b++){Passive();NativePropertyEntry v=_rebased.Entries[q.EntryAlias][b];v.Next=st[b];_rebased.Entries[q.EntryAlias][b]=v;}
                    shared[q.HashAlias]=true;sharedEntries[q.EntryAlias]=true;
                    }finally{Array.Clear(seen,0,size);Array.Clear(sh,0,size);Array.Clear(st,0,size);Array.Clear(tl,0,size);}
                }
                // Every bucket and entry array must be used by at least one container.
                for(int i=0;i<shared.Length;i++)if(!shared[i])throw new InvalidOperationException("CURRENT property orphan bucket backing.");
                for(int i=0;i<sharedEntries.Length;i++)if(!sharedEntries[i])throw new InvalidOperationException("CURRENT property orphan entry backing.");
            }finally{Array.Clear(shared,0,shared.Length);Array.Clear(sharedEntries,0,sharedEntries.Length);}
        }
        /// <summary>
        /// Creates the VoxelPlay objects from _rebased: one bucket array per alias, one typed entry
        /// array per alias, and one set per container whose private hash, initial-size and
        /// next-free fields are set through NativeCurrentPropertyLayout. Entries are filled only
        /// after every container exists, so outer values can reference inner sets.
        /// </summary>
        private void BuildNative()
        {
            var e=_rebased; long bytes=checked(128L+8L*(e.Containers.Length+e.Entries.Length+e.Buckets.Length+e.MemberRoots.Length)+3024L*e.Containers.Length);
            foreach(int[] a in e.Buckets)bytes=checked(bytes+32+4L*a.Length); foreach(var a in e.Entries)bytes=checked(bytes+32+24L*a.Length);
            _storage.Add(bytes);_containers=new object[e.Containers.Length];_entries=new object[e.Entries.Length];_hashes=new int[e.Buckets.Length][];
            Properties=new FastHashSet<FastHashSet<VoxelProperty>>[e.MemberRoots.Length]; for(int i=0;i<_hashes.Length;i++){Passive();_hashes[i]=(int[])e.Buckets[i].Clone();}
            // Entry kind 0 gets outer-set entry arrays and kind 1 gets inner-set entry arrays.
            for(int i=0;i<_entries.Length;i++){Passive();_entries[i]=e.EntryKinds[i]==0?(object)new FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[e.Entries[i].Length]:new FastHashSet<VoxelProperty>.DictionaryEntry[e.Entries[i].Length];}
            for(int i=0;i<_containers.Length;i++){Passive();NativePropertyContainer c=e.Containers[i];
                if(c.Kind==0){_containers[i]=new FastHashSet<FastHashSet<VoxelProperty>>();var s=(FastHashSet<FastHashSet<VoxelProperty>>)_containers[i];s.entries=(FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[])_entries[c.EntryAlias];NativeCurrentPropertyLayout.OuterHashes.SetValue(s,_hashes[c.HashAlias]);NativeCurrentPropertyLayout.OuterInitial.SetValue(s,c.InitialSize);NativeCurrentPropertyLayout.OuterNext.SetValue(s,c.NextFree);}
                else{_containers[i]=new FastHashSet<VoxelProperty>();var s=(FastHashSet<VoxelProperty>)_containers[i];s.entries=(FastHashSet<VoxelProperty>.DictionaryEntry[])_entries[c.EntryAlias];NativeCurrentPropertyLayout.InnerHashes.SetValue(s,_hashes[c.HashAlias]);NativeCurrentPropertyLayout.InnerInitial.SetValue(s,c.InitialSize);NativeCurrentPropertyLayout.InnerNext.SetValue(s,c.NextFree);}}
            // Inner values reuse the exact string instances of the strings table, which
            // RequireCurrentCore later compares by reference, and rebuild floats from their stored
            // bits.
            for(int j=0;j<_entries.Length;j++)for(int i=0;i<e.Entries[j].Length;i++){Passive();NativePropertyEntry v=e.Entries[j][i];if(e.EntryKinds[j]==0)((FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[])_entries[j])[i]=new FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry{key=v.SourceKey,next=v.Next,value=v.InnerAlias<0?null:(FastHashSet<VoxelProperty>)_containers[v.InnerAlias]};else((FastHashSet<VoxelProperty>.DictionaryEntry[])_entries[j])[i]=new FastHashSet<VoxelProperty>.DictionaryEntry{key=v.SourceKey,next=v.Next,value=new VoxelProperty{stringValue=v.StringAlias<0?null:e.Strings[v.StringAlias],floatValue=BitConverter.Int32BitsToSingle(v.FloatBits)}};}
            for(int i=0;i<Properties.Length;i++){Passive();Properties[i]=e.MemberRoots[i]<0?null:(FastHashSet<FastHashSet<VoxelProperty>>)_containers[e.MemberRoots[i]];}
        }
        /// <summary>
        /// Charges 64 bytes per container for each check; an empty container table charges nothing.
        /// </summary>
        internal void RequireCurrent(){Passive();if(_containers.Length!=0)_storage.Add(checked(64L*_containers.Length));RequireCurrentCore();}
        /// <summary>
        /// Prepays a number of checks at once; allowed only for a positive count and when no
        /// credits remain from an earlier admission.
        /// </summary>
        internal void PreparePassiveCurrent(int passes)
        {
            Passive();if(passes<=0||_passiveCredits!=0)throw new InvalidOperationException("CURRENT property target passive credit admission invalid.");
            _storage.Add(checked(64L*_containers.Length*passes));_passiveCredits=passes;
        }
        /// <summary>
        /// Spends one prepaid credit instead of charging the budget and throws once the credits run
        /// out.
        /// </summary>
        internal void RequireCurrentPrepaid()
        {
            if(_passiveCredits<=0)throw new InvalidOperationException("CURRENT property target passive credit exhausted.");
            _passiveCredits--;RequireCurrentCore();
        }
        /// <summary>
        /// Verifies the built objects still match _rebased exactly: root slots, each container's
        /// kind, header fields and array identities, every bucket value, and every entry's key,
        /// link and value, with strings compared by reference and floats by bits.
        /// </summary>
        private void RequireCurrentCore()
        {
            Passive();var e=_rebased;if(Properties==null||Properties.Length!=e.MemberRoots.Length)throw new InvalidOperationException("CURRENT target property root directory changed.");
            for(int i=0;i<Properties.Length;i++){Passive();if(!ReferenceEquals(Properties[i],e.MemberRoots[i]<0?null:_containers[e.MemberRoots[i]]))throw new InvalidOperationException("CURRENT target property root alias changed.");}
            for(int i=0;i<_containers.Length;i++){Passive();NativePropertyContainer c=e.Containers[i];object o=_containers[i];
                if(NativeCurrentPropertyLayout.Kind(o)!=c.Kind||NativeCurrentPropertyLayout.Hashes(o,c.Kind)!=_hashes[c.HashAlias]||NativeCurrentPropertyLayout.Initial(o,c.Kind)!=c.InitialSize||NativeCurrentPropertyLayout.Next(o,c.Kind)!=c.NextFree||
                    (c.Kind!=0?(object)((FastHashSet<VoxelProperty>)o).entries:((FastHashSet<FastHashSet<VoxelProperty>>)o).entries)!=_entries[c.EntryAlias]) throw new InvalidOperationException("CURRENT target property container/header alias changed.");}
            for(int i=0;i<_hashes.Length;i++)for(int j=0;j<_hashes[i].Length;j++){Passive();if(_hashes[i][j]!=e.Buckets[i][j])throw new InvalidOperationException("CURRENT target property bucket changed.");}
            for(int i=0;i<_entries.Length;i++)for(int j=0;j<e.Entries[i].Length;j++)
            {
                Passive();NativePropertyEntry v=e.Entries[i][j];
                if(e.EntryKinds[i]==0){var d=((FastHashSet<FastHashSet<VoxelProperty>>.DictionaryEntry[])_entries[i])[j];if(d.key==v.SourceKey&&d.next==v.Next&&ReferenceEquals(d.value,v.InnerAlias<0?null:_containers[v.InnerAlias]))continue;
                    throw new InvalidOperationException("CURRENT target outer property entry changed.");}
                else{var d=((FastHashSet<VoxelProperty>.DictionaryEntry[])_entries[i])[j];if(d.key==v.SourceKey&&d.next==v.Next&&ReferenceEquals(d.value.stringValue,v.StringAlias<0?null:e.Strings[v.StringAlias])&&BitConverter.SingleToInt32Bits(d.value.floatValue)==v.FloatBits)continue;
                    throw new InvalidOperationException("CURRENT target inner property entry changed.");}
            }
        }
        private void ThreadOnly(){if(_thread!=Thread.CurrentThread.ManagedThreadId)throw new InvalidOperationException("CURRENT property target belongs to its owner thread.");}
        /// <summary>
        /// Any close, release, child that is uninitialized or on another world, or loss of world
        /// ownership stops the work here.
        /// </summary>
        private void Passive(){ThreadOnly();if(_closed||_released||_child==null||!_child.initialized||_world==null||!ReferenceEquals(_child.world,_world)||!VoxelPlay4RuntimeWorldOwnership.Owns(_world,_child))throw new InvalidOperationException("CURRENT property target context changed.");
            if(Stopwatch.GetTimestamp()>=_end)throw new TimeoutException("Original CURRENT property target expiry elapsed.");}
        /// <summary>
        /// Builds, validates and verifies a target, or cleans up and rethrows; the budget must be
        /// the one the source image is tied to.
        /// </summary>
        internal static NativePreparedMemberProperties Create(VoxelPlayEnvironment child,NativeCurrentPropertyImage image,VoxelPlay4PropertyBinding[] bindings,NativeStorageBudget budget,NativeDeadline deadline)
        {
            // Reserves 32 KiB (32L<<10) up front; storage is set to null once p owns it, so the
            // catch disposes the reservation through exactly one of them.
            if(child==null||image==null||bindings==null||budget==null||deadline==null)throw new ArgumentNullException(); if(!ReferenceEquals(image.Budget,budget))throw new InvalidOperationException("CURRENT property target ledger differs from its source image."); var storage=budget.ReserveGrowing(32L<<10);NativePreparedMemberProperties p=null;
            try{QualifyTarget();p=new NativePreparedMemberProperties{_storage=storage,_child=child,_world=child.world};storage=null;
                // Reads the image's private readonly long _end by reflection after checking that
                // field's shape, and keeps the earlier of it and the shared deadline expiry.
                NativeCurrentPropertyLayout.Qualify();FieldInfo f=typeof(NativeCurrentPropertyImage).GetField("_end",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.DeclaredOnly); if(f==null||f.FieldType!=typeof(long)||!f.IsInitOnly||f.GetType().FullName!="System.Reflection.RuntimeFieldInfo")throw new NotSupportedException("CURRENT property original image expiry profile changed."); image.Check(); long sourceEnd=(long)f.GetValue(image); p._end=Math.Min(sourceEnd,deadline.CaptureSharedExpiry(()=>Stopwatch.GetTimestamp(),Stopwatch.Frequency));p.Passive();
                // Order matters: Rebase needs _runtimeIds from CopyImage, BuildNative needs
                // _rebased, and RequireCurrent checks the built objects. On failure p is marked
                // released and dropped; if that cleanup throws, NativeModelCaptureCleanupFailure
                // wraps whichever object held the reservation, otherwise the original exception is
                // rethrown.
                image.Check();p.CopyImage(image,bindings);image.Check();p.Rebase();p.BuildNative();p.RequireCurrent();return p;
            }catch{IDisposable d=(IDisposable)p??storage;if(p!=null)p._released=true;try{p?.DropFailed();storage?.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(d);}throw;}
        }
        /// <summary>
        /// Requires exactly 15 declared instance fields and estimates the instance size: start at
        /// 16, align each field to its size (8 for references and long, 4 for int, 1 for bool), add
        /// it, then round up to 8. Over 160 throws, and so does any other field type; from 16, a
        /// bool gives 17 and a following int aligns to 20 and ends at 24.
        /// </summary>
        private static void QualifyTarget(){FieldInfo[] f=typeof(NativePreparedMemberProperties).GetFields(BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.DeclaredOnly);
            try{if(f.Length!=15)throw new NotSupportedException("CURRENT property target field count changed.");int size=16;foreach(FieldInfo field in f){if(field.Name.Length>64||field.GetType().FullName!="System.Reflection.RuntimeFieldInfo")throw new NotSupportedException("CURRENT property target descriptor profile changed.");Type tType=field.FieldType;int n=!tType.IsValueType?8:tType==typeof(int)?4:tType==typeof(long)?8:tType==typeof(bool)?1:0;if(n==0)throw new NotSupportedException("CURRENT property target inline type not paid.");size=checked((size+n-1)/n*n+n);}if(((size+7)&-8)>160)throw new NotSupportedException("CURRENT property target wrapper exceeds160.");}
            finally{Array.Clear(f,0,f.Length);}
        }
        /// <summary>
        /// Validates the source image, copies it into _expected, and binds each stable key to one
        /// runtime ID.
        /// </summary>
        private void CopyImage(NativeCurrentPropertyValues image,VoxelPlay4PropertyBinding[] bindings)
        {
            if(image.Version!=1||image.Containers==null||image.Buckets==null||image.Entries==null||image.EntryKinds==null||image.EntryKinds.Length!=image.Entries.Length||image.Keys==null||image.Strings==null||image.MemberRoots==null||image.MemberRoots.Length==0||image.MemberRoots.Length>256)
                throw new InvalidOperationException("CURRENT property value image shape changed.");
            // The estimate covers the tables plus each array and string; a string costs 24 +
            // 2*(length+1) rounded up to 8, so length 5 costs 40.
            long bytes=checked(256L+20L*image.Containers.Length+4L*(image.MemberRoots.Length+image.EntryKinds.Length+image.Keys.Length)+8L*(image.Buckets.Length+image.Entries.Length+image.Keys.Length+image.Strings.Length));
            for(int i=0;i<image.Buckets.Length;i++){Passive();if(image.Buckets[i]==null||image.Buckets[i].Length==0)throw new InvalidOperationException("CURRENT property bucket image missing.");bytes=checked(bytes+32+4L*image.Buckets[i].Length);}
            for(int i=0;i<image.Entries.Length;i++){Passive();if(image.Entries[i]==null||image.Entries[i].Length==0||image.EntryKinds[i]<0||image.EntryKinds[i]>1)throw new InvalidOperationException("CURRENT property entry image missing/kind invalid.");bytes=checked(bytes+32+24L*image.Entries[i].Length);}
            // Strings must be non-null and distinct instances, because keys find their string
            // alias by reference.
            for(int i=0;i<image.Strings.Length;i++){Passive();string s=image.Strings[i];if(s==null)throw new InvalidOperationException("CURRENT property string table contains NULL instead of sentinel.");for(int j=0;j<i;j++){Passive();if(ReferenceEquals(image.Strings[j],s))throw new InvalidOperationException("CURRENT property duplicate string identity ordinal.");}bytes=checked(bytes+((24+2L*(s.Length+1)+7)&-8));}
            _storage.Add(bytes);_expected=new NativeCurrentPropertyValues{Version=1,Containers=(NativePropertyContainer[])image.Containers.Clone(),MemberRoots=(int[])image.MemberRoots.Clone(),EntryKinds=(int[])image.EntryKinds.Clone(),Buckets=new int[image.Buckets.Length][],Entries=new NativePropertyEntry[image.Entries.Length][],Keys=new string[image.Keys.Length],Strings=new string[image.Strings.Length]};_runtimeIds=new int[image.Keys.Length];
            for(int i=0;i<image.Buckets.Length;i++){Passive();_expected.Buckets[i]=(int[])image.Buckets[i].Clone();}
            for(int i=0;i<image.Entries.Length;i++){Passive();_expected.Entries[i]=(NativePropertyEntry[])image.Entries[i].Clone();}
            // string.Copy gives _expected its own string instances.
            for(int i=0;i<image.Strings.Length;i++){Passive();_expected.Strings[i]=string.Copy(image.Strings[i]);}
            ContentKey key;
            // Each key must be the very instance of some string table entry, parse as a
            // ContentKey, differ by value from earlier keys, match exactly one binding, and map to
            // a runtime ID no earlier key uses. _expected.Keys[i] takes the copied instance at the
            // same alias.
            for(int i=0;i<image.Keys.Length;i++){Passive();string logical=image.Keys[i];int alias=-1;for(int j=0;j<image.Strings.Length;j++){Passive();if(ReferenceEquals(logical,image.Strings[j])){alias=j;break;}}if(alias<0||!ContentKey.TryParse(logical,out key))throw new InvalidOperationException("CURRENT property key/string alias invalid.");for(int j=0;j<i;j++){Passive();if(_expected.Keys[j]==logical)throw new InvalidOperationException("CURRENT property image stable key duplicated.");}_expected.Keys[i]=_expected.Strings[alias];var matches=0;for(int j=0;j<bindings.Length;j++){Passive();key=bindings[j].Key;if(key.Value==logical){_runtimeIds[i]=bindings[j].RuntimeId;matches++;}}if(matches!=1)throw new InvalidOperationException("CURRENT property stable key has no exact target runtime binding.");for(int j=0;j<i;j++){Passive();if(_runtimeIds[j]==_runtimeIds[i])throw new InvalidOperationException("CURRENT property target runtime ID aliases stable keys.");}}
            // Roots are -1 or an outer (kind 0) container.
            foreach(int root in _expected.MemberRoots)if(root<-1||root>=_expected.Containers.Length||(root>=0&&_expected.Containers[root].Kind!=0))throw new InvalidOperationException("CURRENT property member root alias invalid.");
            // A container's kind is 0 or 1 and matches its entry array's kind, its aliases are in
            // range, InitialSize runs from 1 to the bucket length and NextFree from 0 to the entry
            // length, and its bucket and entry arrays are equal in length.
            for(int i=0;i<_expected.Containers.Length;i++){Passive();NativePropertyContainer c=_expected.Containers[i];if(c.Kind<0||c.Kind>1||c.HashAlias<0||c.HashAlias>=_expected.Buckets.Length||c.EntryAlias<0||c.EntryAlias>=_expected.Entries.Length||_expected.EntryKinds[c.EntryAlias]!=c.Kind||c.InitialSize<=0||c.InitialSize>_expected.Buckets[c.HashAlias].Length||c.NextFree<0||c.NextFree>_expected.Entries[c.EntryAlias].Length||_expected.Buckets[c.HashAlias].Length!=_expected.Entries[c.EntryAlias].Length)throw new InvalidOperationException("CURRENT property container backing/header profile invalid.");}
        }
        /// <summary>
        /// Clears references only; the storage reservation is left to DropFailed.
        /// </summary>
        private void DropData(){Properties=null;_expected=null;_rebased=null;_runtimeIds=null;if(_containers!=null)Array.Clear(_containers,0,_containers.Length);_containers=null;if(_entries!=null)Array.Clear(_entries,0,_entries.Length);_entries=null;if(_hashes!=null)Array.Clear(_hashes,0,_hashes.Length);_hashes=null;_child=null;_world=null;}
        private void DropFailed(){DropData();if(_storage!=null){_storage.Dispose();_storage=null;}_closed=true;}
        /// <summary>
        /// Proceeds only when the proof accepts the child and the child and world references are
        /// already null, then marks the target released and drops data and storage.
        /// </summary>
        internal void Release(NativeWorkerRetirementProof proof){ThreadOnly();if(proof==null)throw new ArgumentNullException("proof");proof.RequireRetired(_child);if(_child!=null||_world!=null)throw new InvalidOperationException("CURRENT property child remains natively live.");_released=true;DropFailed();}
        /// <summary>
        /// A second Dispose does nothing; before Release it throws instead of refunding storage.
        /// </summary>
        public void Dispose(){ThreadOnly();if(_closed)return;if(!_released)throw new InvalidOperationException("CURRENT property target requires exact child death before refund.");DropFailed();}
    }
}
