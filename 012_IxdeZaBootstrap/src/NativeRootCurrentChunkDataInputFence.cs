/*
 * Snapshots one populated VoxelPlay chunk, found through the tree-ring fence's CURRENT data alias,
 * into 4096 cells. Each cell pairs a raw voxel with an index into a deduplicated key list. The
 * snapshot is then exported once as an image whose payload the owned-paint codec encodes. Capture,
 * every RequireCurrent recheck and the export run on the constructing thread within the same Unity
 * frame. The fence holds two budget reservations and loans on the model and ring fences. Once the
 * codec exists, RetireSource must record a worker retirement proof before Dispose will release any
 * of them.
 */
using System;
using System.Text;
using System.Threading;
using UnityEngine;
using VoxelPlay;
using IxdeZa.Core.Content;
using IxdeZa.Integrations.VoxelPlay4;
namespace IxdeZa.Bootstrap
{
    /// Retains the source voxel graph. Borrowed CURRENT metadata/buffer/alias are checked
    /// around every cell, alias lookup, key, and codec call. A captured codec must be retired
    /// through a native retirement proof before the fence can be disposed.
    sealed class NativeRootCurrentChunkDataInputFence : IDisposable
    {
        NativeRootModelInputFence _models;NativeRootTreeRingInputFence _ring;
        NativeTreeRingImage _ringImage;NativeStorageBudget _budget;
        VoxelPlayEnvironment _source;WorldDefinition _world;VoxelDefinition[] _definitions;
        IxdeZaPackRuntimeBindings _bindings;VoxelChunk _chunk;Voxel[] _native;
        /// <summary>
        /// Snapshot of the 4096 cells; a cell's Key indexes _keys, and 65535 marks a voxel type
        /// that has no key.
        /// </summary>
        NativeCurrentCell[] _cells;
        string[] _keys;
        int _keyCount,_definitionCount, _flags, _alias;
        long _usedUtf8;
        NativeCurrentMetadata _metadata;
        /// <summary>
        /// _fixed is the first, fixed reservation and _ticket covers the rest of the source size;
        /// _codecConstructionCleanup keeps whatever a failed codec construction left to release.
        /// </summary>
        IDisposable _fixed, _ticket, _codecLoan, _codecConstructionCleanup;
        VoxelPlay4ChunkCodec _codec;
        object _codecToken;
        NativeWorkerRetirementProof _retirementProof;
        NativeCurrentChunkDataImage _exportedImage;
        bool _closed,_exported,_modelLoan,_ringLoan,_retired,_presentEmpty;
        /// <summary>
        /// The initializers record the constructing thread and Unity frame. Passive fails once
        /// either differs, so capture, rechecks and export must all finish in that frame.
        /// </summary>
        readonly int _thread=Thread.CurrentThread.ManagedThreadId,_frame=Time.frameCount;
        internal static NativeRootCurrentChunkDataInputFence CaptureForCurrentChunkDataImage(
            VoxelPlayEnvironment source,NativeRootModelInputFence models,
            NativeRootTreeRingInputFence ring,NativeTreeRingImage ringImage,int alias,
            NativeStorageBudget budget,NativeDeadline deadline,long end){
            return Capture(source,models,ring,ringImage,alias,budget,deadline,end,false);
        }
        /// <summary>
        /// In this profile every cell must have type index 0. That is checked at the first scan,
        /// again in the snapshot loop and on every RequireCurrent.
        /// </summary>
        internal static NativeRootCurrentChunkDataInputFence CaptureForPresentEmptyCurrentChunkDataImage(
            VoxelPlayEnvironment source,NativeRootModelInputFence models,
            NativeRootTreeRingInputFence ring,NativeTreeRingImage ringImage,int alias,
            NativeStorageBudget budget,NativeDeadline deadline,long end){
            return Capture(source,models,ring,ringImage,alias,budget,deadline,end,true);
        }

        static NativeRootCurrentChunkDataInputFence Capture(VoxelPlayEnvironment source,
            NativeRootModelInputFence models,NativeRootTreeRingInputFence ring,
            NativeTreeRingImage ringImage,int alias,NativeStorageBudget budget,
            NativeDeadline deadline,long end,bool presentEmpty){
            // The ring image must share this budget and its model image this deadline, so every
            // reservation below is charged to the parents' own ledger.
            NativeCurrentChunkLayout.Need(source!=null&&models!=null&&ring!=null&&
                ringImage!=null&&budget!=null&&deadline!=null&&
                ReferenceEquals(ringImage.Budget,budget)&&
                ReferenceEquals(ringImage.Models.Deadline,deadline),
                "requires exact source parents/budget/deadline");
            ringImage.Models.ClampEnd(end);ringImage.Check(true);
            // Once the proof is stored in _fixed, budgetProof is nulled, so a failure disposes it
            // only through the fence and never twice.
            IDisposable budgetProof=budget.ReserveAuthorityProof(65536L);
            NativeRootCurrentChunkDataInputFence f=null;
            try{
                f=new NativeRootCurrentChunkDataInputFence {_fixed=budgetProof,_source=source,
                    _world=source.world,_models=models,_ring=ring,_ringImage=ringImage,
                    _budget=budget,_alias=alias,_presentEmpty=presentEmpty};budgetProof=null;
                NativeCurrentChunkLayout.Qualify();
                f._chunk=ring.RequireCurrentDataAlias(source,models,ringImage,alias);
                NativeCurrentChunkLayout.NullGraphs(f._chunk);
                NativeCurrentChunkLayout.Need(f._chunk.isPopulated,"source is not populated");
                bool sawNonEmpty=false;
                // The first pass only validates and stores nothing. With presentEmpty every voxel
                // must have type 0; otherwise at least one voxel must be non-empty.
                foreach(Voxel voxel in f._chunk.voxels){
                    f.Passive();sawNonEmpty|=!voxel.isEmpty;
                    if(presentEmpty)NativeCurrentChunkLayout.Need(voxel.typeIndex==0,
                        "present-empty profile requires every literal type0 cell");
                }
                if(!presentEmpty)NativeCurrentChunkLayout.Need(sawNonEmpty,"source is genuinely empty");
                f._bindings=models.RequireDeferredBindings(source.world);
                f._definitions=source.voxelDefinitions;f._definitionCount=source.voxelDefinitionsCount;
                f._flags=NativeCurrentChunkLayout.Flags(source);
                long uniqueSource=0;
                foreach(VoxelPlay4Binding binding in f._bindings.VoxelBindings){
                    f.Passive();
                    uniqueSource=checked(uniqueSource+Encoding.UTF8.GetByteCount(
                        ringImage.Models.Content.GetDeclaration(binding.Content).Key.Value));
                }
                // Reserves only what the fixed proof does not cover. If SourceBytes returns 70000,
                // this ticket is 70000 - 65536 = 4464, so both proofs together equal the source
                // size.
                f._ticket=budget.ReserveAuthorityProof(checked(
                    NativeCurrentChunkLayout.SourceBytes(f._bindings.VoxelBindings.Count,
                    uniqueSource)-65536L));
                // Models are retained before the ring, and Dispose returns them in reverse. Each
                // flag is set right after its retain, so a later failure returns exactly the loans
                // that were taken.
                models.RetainDeferredSource(source.world);f._modelLoan=true;
                ring.RetainDeferredSource(source,models,ringImage);f._ringLoan=true;
                f._native=f._chunk.voxels;f._metadata=new NativeCurrentMetadata(f._chunk);
                f._cells=new NativeCurrentCell[4096];
                f._keys=new string[f._bindings.VoxelBindings.Count];
                // The second pass builds the snapshot and repeats the present-empty check, because
                // the chunk is read again here.
                for(int i=0;i<4096;i++){
                    f.Passive();Voxel voxel=f._native[i];
                    NativeCurrentChunkLayout.Need(!presentEmpty||voxel.typeIndex==0,
                        "present-empty profile changed during snapshot");
                    f._cells[i]=new NativeCurrentCell {Value=voxel,
                        Key=f.CaptureKey(voxel.typeIndex)};
                }
                f._codecToken=new object();
                // A failed construction hands over a cleanup owner. It is stored before
                // rethrowing, so the outer catch's Dispose releases it while _codec is still null.
                try {
                    f._codec=VoxelPlay4ChunkCodec.CreateOwnedPaint(
                        ringImage.Models.Content,f._bindings.VoxelBindings,
                        f._bindings.PropertyBindings,budget,f._codecToken);
                } catch(VoxelPlay4ChunkCodec.OwnedPaintConstructionFailure codecFailure) {
                    f._codecConstructionCleanup=codecFailure.CleanupOwner;throw;
                }
                f._codecLoan=f._codec.BorrowOwnedPaintBindings();
                ringImage.Check(true);f.RequireCurrent(source);f.Passive();
                NativeRootCurrentChunkDataInputFence result=f;f=null;return result;
            } catch(Exception error){
                // Disposes the fence if it was built, otherwise the bare fixed proof. Once the
                // codec exists, Dispose throws until retirement, so such a failure arrives as
                // CaptureCleanupFailure carrying the fence.
                IDisposable cleanup=f!=null?(IDisposable)f:(IDisposable)budgetProof;
                if(cleanup!=null)try{cleanup.Dispose();}catch(Exception cleanupError){
                    throw new CaptureCleanupFailure(error,cleanupError,cleanup);
                }
                throw;
            }
        }
        /// <summary>
        /// Cheap guard run before each step and inside every loop. It requires an open fence, the
        /// constructing thread, the capture frame, and a ring image that still passes its
        /// non-callback check.
        /// </summary>
        void Passive(){NativeCurrentChunkLayout.Need(!_closed&&
            _thread==Thread.CurrentThread.ManagedThreadId&&_frame==Time.frameCount,
            "source frame/thread/lifetime changed");_ringImage.Check(false);}
        /// <summary>
        /// Maps a type index to its frozen content key. Types 0 and 2 yield null; types 1 and 3,
        /// and indices at or past the definition count or array length, fail. Every binding whose
        /// Definition is that exact object must be a Voxel declaration sharing one key, and at
        /// least one such binding must exist.
        /// </summary>
        string SourceKey(ushort type){
            if(type==0||type==2)
                return null;
            NativeCurrentChunkLayout.Need(type>3&&
                type<_definitionCount&&type<_definitions.Length,
                "unsupported reserved/native voxel index");
            VoxelDefinition definition=_definitions[type];
            NativeCurrentChunkLayout.Need(definition!=null&&definition&&definition.index==type,
                "source definition/index changed");
            string key=null;
            foreach(VoxelPlay4Binding binding in _bindings.VoxelBindings){
                Passive();
                if(!ReferenceEquals(binding.Definition,definition))continue;
                ContentDeclaration declaration=_ringImage.Models.Content.GetDeclaration(binding.Content);
                NativeCurrentChunkLayout.Need(declaration.Kind==ContentKind.Voxel&&
                    (key==null||key==declaration.Key.Value),"nonvoxel/ambiguous source key");
                key=declaration.Key.Value;
            }
            NativeCurrentChunkLayout.Need(key!=null,"source cell has no frozen voxel key");
            return key;
        }
        /// <summary>
        /// Interns keys in first-seen order. Cells of types 5, 5, 7 with keys "a", "a", "b" get
        /// indices 0, 0, 1 and add 2 to _usedUtf8. The _keyCount&lt;65535 bound keeps every real
        /// index below the 65535 no-key marker.
        /// </summary>
        ushort CaptureKey(ushort type){
            string key=SourceKey(type);if(key==null)return 65535;
            for(int i=0;i<_keyCount;i++)if(_keys[i]==key)return checked((ushort)i);
            NativeCurrentChunkLayout.Need(_keyCount<_keys.Length&&
                _keyCount<65535,"source key cardinality exceeds paid profile");
            _keys[_keyCount]=key;checked{_usedUtf8+=Encoding.UTF8.GetByteCount(key);_keyCount++;}
            return checked((ushort)(_keyCount-1));
        }
        /// <summary>
        /// Full recheck against the snapshot. Environment, world, definition array, count and flags
        /// must be unchanged, and both parents still current. The alias must still yield this chunk
        /// with the same voxel array and matching metadata. Finally, every cell must be raw-equal
        /// to its snapshot and resolve to the same key.
        /// </summary>
        internal void RequireCurrent(VoxelPlayEnvironment source){Passive();
            NativeCurrentChunkLayout.Need(ReferenceEquals(source,_source)&&source!=null&&
                source.initialized&&ReferenceEquals(source.world,_world)&&
                ReferenceEquals(source.voxelDefinitions,_definitions)&&
                source.voxelDefinitionsCount==_definitionCount&&
                NativeCurrentChunkLayout.Flags(source)==_flags,"source context/flags changed");
            _models.RequireCurrent(_world,_bindings);_ring.RequireCurrent(source);
            NativeCurrentChunkLayout.Need(ReferenceEquals(_chunk,
                _ring.RequireCurrentDataAlias(source,_models,_ringImage,_alias))&&
                ReferenceEquals(_chunk.voxels,_native)&&_metadata.Matches(_chunk,false),
                "source alias/raw metadata/buffer changed");
            NativeCurrentChunkLayout.NullGraphs(_chunk);
            if(_codec!=null)_codec.RequireInitializedPaintSourceBindings(source,_ringImage.Models.Content);
            for(int i=0;i<4096;i++){
                Passive();NativeCurrentCell expected=_cells[i];
                NativeCurrentChunkLayout.Need(!_presentEmpty||(expected.Value.typeIndex==0&&
                    _native[i].typeIndex==0),
                    "present-empty source profile changed");
                NativeCurrentChunkLayout.Need(NativeCurrentChunkLayout.RawSame(
                    expected.Value,_native[i])&&SourceKey(_native[i].typeIndex)==
                    (expected.Key==65535?null:_keys[expected.Key]),
                    "source voxel/key changed");
            }
            Passive();
        }
        /// <summary>
        /// Single-use export. It reserves ImageBytes for the key count and UTF-8 total, and that
        /// reservation moves into the image. The image is filled with a cell copy, the first
        /// _keyCount keys and the codec's encoding of the live voxel array. Rechecks after encoding
        /// tie the payload to an unchanged source before the export is marked consumed.
        /// </summary>
        internal NativeCurrentChunkDataImage ExportCurrentChunkData(){
            NativeCurrentChunkLayout.Need(!_closed&&!_exported,"source export closed/already consumed");
            _ringImage.Check(true);RequireCurrent(_source);
            IDisposable budgetProof=_budget.ReserveAuthorityProof(
                NativeCurrentChunkLayout.ImageBytes(_keyCount,_usedUtf8));
            NativeCurrentChunkDataImage image=null;
            try{
                image=new NativeCurrentChunkDataImage(_ringImage,_alias,budgetProof,null);
                budgetProof=null;
                image.Metadata=_metadata;
                image.Cells=(NativeCurrentCell[])_cells.Clone();
                image.Keys=new string[_keyCount];Array.Copy(_keys,image.Keys,_keyCount);
                image.Payload=_codec.EncodeOwnedFence(_native,null,null,_budget,out image.PayloadOwner);
                image.Check(true);RequireCurrent(_source);image.Check(false);_exported=true;
                _exportedImage=image;NativeCurrentChunkDataImage result=image;image=null;return result;
            } catch(Exception error){
                IDisposable cleanup=image!=null?(IDisposable)image:(IDisposable)budgetProof;
                if(cleanup!=null)try{cleanup.Dispose();}catch(Exception cleanupError){
                    throw new CaptureCleanupFailure(error,cleanupError,cleanup);
                }
                throw;
            }
        }
        /// <summary>
        /// Confirms that a transferred image is the one exported here and still matches the
        /// snapshot cell by cell and key by key. Because it goes through Passive, it also needs the
        /// capture frame.
        /// </summary>
        internal void RequireTransferredValues(NativeCurrentChunkDataImage image){
            NativeCurrentChunkLayout.Need(ReferenceEquals(image,_exportedImage)&&
                image.Alias==_alias&&
                image.Metadata.Equals(_metadata)&&image.Cells!=null&&
                image.Cells.Length==4096&&image.Keys!=null&&
                image.Keys.Length==_keyCount&&image.PayloadOwner!=null&&image.Payload!=null,
                "transfer CURRENT exported owner/metadata changed");
            for(int i=0;i<4096;i++){
                Passive();NativeCurrentChunkLayout.Need(image.Cells[i].Key==_cells[i].Key&&
                    NativeCurrentChunkLayout.RawSame(image.Cells[i].Value,_cells[i].Value),
                    "transfer CURRENT cells changed");
            }
            for(int i=0;i<_keyCount;i++){Passive();
                NativeCurrentChunkLayout.Need(image.Keys[i]==_keys[i],"transfer CURRENT keys changed");}
        }
        /// <summary>
        /// Transfer needs the export done, the exact parents and both loans held, so both counts
        /// come out as 1. Only the thread is checked here, not the frame.
        /// </summary>
        internal void RequireTransferParents(NativeRootModelInputFence models,
            NativeRootTreeRingInputFence ring,NativeTreeRingImage image,
            NativeCurrentChunkDataImage current,out int modelBorrows,out int ringBorrows){
            NativeCurrentChunkLayout.Need(_thread==Thread.CurrentThread.ManagedThreadId&&
                !_closed&&_exported&&ReferenceEquals(_models,models)&&
                ReferenceEquals(_ring,ring)&&ReferenceEquals(_ringImage,image)&&
                ReferenceEquals(_exportedImage,current),
                "transfer CURRENT issuer changed");
            modelBorrows=_modelLoan?1:0;ringBorrows=_ringLoan?1:0;
            NativeCurrentChunkLayout.Need(modelBorrows==1&&ringBorrows==1,
                "transfer source loans changed");
        }
        internal void RequireRootRetirementParents(NativeRootModelInputFence models,
            NativeRootTreeRingInputFence ring,NativeTreeRingImage image,
            out int modelBorrows,out int ringBorrows){
            NativeCurrentChunkLayout.Need(_thread==Thread.CurrentThread.ManagedThreadId&&
                !_exported&&ReferenceEquals(_models,models)&&
                ReferenceEquals(_ring,ring)&&ReferenceEquals(_ringImage,image),
                "retirement source graph differs from private opt-in ownership");
            modelBorrows=_modelLoan?1:0;ringBorrows=_ringLoan?1:0;
        }
        internal bool RequiresRetirementProof{get{return _codec!=null&&!_retired;}}
        /// <summary>
        /// The first call verifies the proof against the source and records it. A retry must pass
        /// the same proof object and skips that verification. Both paths end in Dispose.
        /// </summary>
        internal void RetireSource(NativeWorkerRetirementProof proof){
            NativeCurrentChunkLayout.Need(_thread==Thread.CurrentThread.ManagedThreadId&&
                proof!=null,"requires exact source retirement proof");
            if(!_retired){proof.RequireRetired(_source);_retirementProof=proof;_retired=true;}
            else NativeCurrentChunkLayout.Need(ReferenceEquals(proof,_retirementProof),
                "foreign source retirement retry proof");Dispose();}
        /// <summary>
        /// Releases the codec loan before closing the codec bindings under its token. Then come
        /// construction leftovers, references, both reservations, and finally the ring and model
        /// loans. A second call finds every handle null and both loan flags false.
        /// </summary>
        public void Dispose(){NativeCurrentChunkLayout.Need(_thread==
            Thread.CurrentThread.ManagedThreadId,"source cleanup belongs to its owner thread");
            NativeCurrentChunkLayout.Need(_codec==null||_retired,
                "source codec still requires native retirement");
            if(_codecLoan!=null){_codecLoan.Dispose();_codecLoan=null;}
            if(_codec!=null){_codec.CloseOwnedPaintBindings(_codecToken);_codec=null;}
            if(_codecConstructionCleanup!=null){_codecConstructionCleanup.Dispose();
                _codecConstructionCleanup=null;}
            _closed=true;_exportedImage=null;_chunk=null;_native=null;_cells=null;_keys=null;
            _definitions=null;_bindings=null;_world=null;_source=null;_codecToken=null;if(_ticket!=null){_ticket.Dispose();_ticket=null;}
            if(_fixed!=null){_fixed.Dispose();_fixed=null;}
            if(_ringLoan){_ring.ReturnDeferredSource();_ringLoan=false;}
            if(_modelLoan){_models.ReturnDeferredSource();_modelLoan=false;}
            _ringImage=null;_ring=null;_models=null;_budget=null;
        }
        /// <summary>
        /// Keeps the original error and the cleanup error, in that order, plus the object whose
        /// Dispose failed, so the caller can still release or retire it.
        /// </summary>
        internal sealed class CaptureCleanupFailure : InvalidOperationException {
            internal readonly IDisposable CleanupOwner;
            internal CaptureCleanupFailure(Exception error,Exception cleanup,
                IDisposable owner):base("CURRENT source retains its exact cleanup/retirement owner.",new AggregateException(error,cleanup)){CleanupOwner=owner;}
        }
    }
}
