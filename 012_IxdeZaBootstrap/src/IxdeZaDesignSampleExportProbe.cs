/*
 * Drives a running interactive build, when launched with report and catalog arguments, through
 * creating a fresh Creative world, building three small brick-and-plank samples on prepared
 * terrain, and exporting each through the design extraction panel. Install attaches the component
 * after scene load, and Start steps the Run coroutine by hand so that exceptions raised while
 * stepping it become the report's failure text. Run waits on the composition root and calls
 * PrepareSampleFixture to load chunks and lay a level brick foundation. It then places each sample
 * cell by cell, snapshots the source box, exports, and decodes and checks the file with
 * ValidateDocument. Finally it confirms that the voxels, inventory and save generation did not
 * change, and the JSON report and exit code record the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;
using IxdeZa.Core.Authoring;
using IxdeZa.Core.Content;
using IxdeZa.Core.Entities;
using IxdeZa.Core.Kernel;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed class IxdeZaDesignSampleExportProbe : MonoBehaviour
    {
        /// <summary>
        /// Per-sample export result serialized into the report; width, height and depth are the
        /// selection size in cells, and captureMilliseconds runs from panel submission until the
        /// exported file was read, decoded and validated.
        /// </summary>
        [Serializable] private sealed class SourceReport
        {
            public string name,category,sha256,bounds,voxelKeys,error;
            public int occupied,includedAir,excluded,width,height,depth;
            public float captureMilliseconds;
        }
        /// <summary>
        /// Top-level report written by Start; success is set only when stepping Run ends without an
        /// exception, otherwise failure holds the exception text.
        /// </summary>
        [Serializable] private sealed class Report
        {
            public bool success,inventoryUnchanged,sourceContentUnchanged;
            public string failure;
            public string pack,generationKey,fixtureOrigin,preparedChunks;
            public int seed,terrainMaximumY,preparedChunkCount,foundationCells;
            public SourceReport[] sources;
        }
        /// <summary>
        /// One sample cell as an offset from the sample origin; plank picks the plank item,
        /// otherwise brick is placed.
        /// </summary>
        private sealed class Cell { public Vector3Int offset; public bool plank; public Cell(int x,int y,int z,bool wood=false){offset=new Vector3Int(x,y,z);plank=wood;} }
        private sealed class Sample { public string name,category; public Vector3Int origin; public Cell[] cells; }
        /// <summary>
        /// Output of PrepareSampleFixture: the corner of the clear sample area, the highest ground
        /// found, the number of foundation bricks laid and the chunk coordinates it populated.
        /// </summary>
        private sealed class SampleFixture { public Vector3Int origin; public int terrainMaximumY,foundationCells; public string[] preparedChunks; }

        /// <summary>
        /// Returns the text after the first command-line argument starting with prefix, or null
        /// when none does; an argument equal to the prefix yields an empty string, which Install
        /// treats as absent.
        /// </summary>
        private static string Arg(string prefix){return Environment.GetCommandLineArgs().FirstOrDefault(v=>v.StartsWith(prefix,StringComparison.Ordinal))?.Substring(prefix.Length);}
        /// <summary>
        /// Reads a non-public instance field by name through reflection and casts it to T; used to
        /// reach the panel and block catalog the composition root keeps private.
        /// </summary>
        private static T Field<T>(object value,string name){return (T)value.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(value);}
        private static void Require(bool value,string message){if(!value)throw new InvalidOperationException(message);}
        /// <summary>
        /// Comma-joined coordinate string, used to compare cell positions as sets in
        /// ValidateDocument.
        /// </summary>
        internal static string Key(int x,int y,int z){return x+","+y+","+z;}
        /// <summary>
        /// Runs after the first scene loads; when either argument is missing or empty it returns
        /// without creating anything.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if(string.IsNullOrEmpty(Arg("--ixdeza-design-samples-report="))||string.IsNullOrEmpty(Arg("--ixdeza-design-samples-catalog=")))return;
            var host=new GameObject("Design sample export fixture");
            // Keeps the probe's host across scene loads for the whole run.
            DontDestroyOnLoad(host);
            host.AddComponent<IxdeZaDesignSampleExportProbe>();
        }
        private IEnumerator Start()
        {
            Application.runInBackground=true;
            var reportPath=Arg("--ixdeza-design-samples-report=");
            var report=new Report();
            var routine=Run(report,reportPath);
            // C# forbids yield inside a try that has a catch, so MoveNext runs inside the try and
            // the yielded value is passed on outside it; an exception ends the loop with failure
            // set, normal completion sets success.
            while(true){object yielded=null;bool more;try{more=routine.MoveNext();if(more)yielded=routine.Current;}catch(Exception exception){report.failure=exception.ToString();break;}if(!more){report.success=true;break;}yield return yielded;}
            (routine as IDisposable)?.Dispose();
            // The report is written only for a rooted path; Run rejects any other path, so such a
            // run still exits with failure but leaves no file.
            if(Path.IsPathRooted(reportPath)){Directory.CreateDirectory(Path.GetDirectoryName(reportPath));File.WriteAllText(reportPath,JsonUtility.ToJson(report,true));}
            // Exit code 0 marks success and 1 any failure.
            IxdeZaApplicationExit.Request(report.success?0:1);
        }
        private IEnumerator Run(Report report,string reportPath)
        {
            // Both paths must be absolute so the report, the copied samples and the world catalog
            // land in known places.
            Require(Path.IsPathRooted(reportPath)&&Path.IsPathRooted(Arg("--ixdeza-design-samples-catalog=")),"Absolute isolated report and catalog paths required.");
            // Batch mode, or any other explicit launch option recognized by the launch gate
            // policy, fails the run.
            Require(!Application.isBatchMode&&!IxdeZaLaunchGatePolicy.HasExplicitLaunch(Environment.GetCommandLineArgs()),"Interactive graphics launch without other explicit runtime options required.");
            // A missing directory passes as well as an empty one; any existing entry fails the
            // run.
            Require(!Directory.Exists(Arg("--ixdeza-design-samples-catalog="))||!Directory.EnumerateFileSystemEntries(Arg("--ixdeza-design-samples-catalog=")).Any(),"Fresh empty world catalog required.");
            var root=FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();
            // One 240-second real-time budget covers finding the root, launch shell start-up and
            // world generation together.
            float deadline=Time.realtimeSinceStartup+240;
            while(root==null&&Time.realtimeSinceStartup<deadline){yield return null;root=FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();}
            // The root must exist and must not yet report ready; an already-ready root fails the
            // run.
            Require(root!=null&&!root.IsReady,"Normal interactive launch shell required.");
            // Points the root at the isolated catalog before the shell is awaited and a world is
            // requested.
            root.ConfigureInteractiveWorldCatalogForTests(Arg("--ixdeza-design-samples-catalog="));
            while(root.InteractiveLaunchShell==null&&Time.realtimeSinceStartup<deadline)yield return null;
            Require(root.InteractiveLaunchShell!=null,"Launch shell initialization timeout.");
            root.InteractiveLaunchShell.RequestNewWorld("Design samples",IxdeZaBuiltInPack.GrasslandForest,WorldGameplayMode.Creative,true);
            // HasGenerationWorkInProgress is private, so it is fetched by reflection; the wait
            // lasts until the root is ready and this returns false.
            var generation=typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress",BindingFlags.Instance|BindingFlags.NonPublic);
            while(Time.realtimeSinceStartup<deadline&&(!root.IsReady||(bool)generation.Invoke(root,null)))yield return null;
            Require(root.IsReady&&!(bool)generation.Invoke(root,null),"Fresh world generation timeout: "+root.StatusMessage);
            Require(root.GameplayMode==WorldGameplayMode.Creative,"Creative authority required.");
            report.pack=root.ActivePackId.Value;report.seed=root.Environment.world.seed;
            Require(IxdeZaWorldSelection.TryGetSelectedGenerationKey(IxdeZaBuiltInPack.GrasslandForest,out var generationKey),"Selected generation key is unavailable.");
            report.generationKey=generationKey.Value;
            // These two items are the only materials; both must resolve in the loaded content
            // before anything is granted.
            var brick=ContentKey.Parse("built_in:item/brick/block"); var plank=ContentKey.Parse("built_in:item/timber/grassforest/plank");
            Require(root.Content.TryResolve(brick,out _)&&root.Content.TryResolve(plank,out _),"Canonical brick/plank items unavailable.");
            Require(root.GrantCreativeItem(brick,80)==IxdeZaPlayerUiSubmissionStatus.Accepted,root.StatusMessage);
            Require(root.GrantCreativeItem(plank,80)==IxdeZaPlayerUiSubmissionStatus.Accepted,root.StatusMessage);
            Require(root.TryGrantDesignMarker(),root.StatusMessage);
            // Borrows the private static PrepareMutationFixture of the persistence restart probe;
            // it is invoked with the root, a voxel address and false before every placement.
            var mutationFixture=typeof(IxdeZaPersistenceRestartProbe).GetMethod("PrepareMutationFixture",BindingFlags.Static|BindingFlags.NonPublic);
            Require(mutationFixture!=null,"Authority mutation fixture unavailable.");
            var fixture=new SampleFixture();
            // Yielding the nested enumerator lets Unity run PrepareSampleFixture to completion
            // before Run resumes.
            yield return PrepareSampleFixture(root,fixture,mutationFixture);
            var origin=fixture.origin;report.fixtureOrigin=origin.ToString();report.terrainMaximumY=fixture.terrainMaximumY;
            report.preparedChunkCount=fixture.preparedChunks.Length;report.preparedChunks=string.Join(",",fixture.preparedChunks);report.foundationCells=fixture.foundationCells;
            var panel=Field<IxdeZaDesignExtractionPanel>(root,"_designPanel");
            // Samples sit 8 cells apart along x: the tree spans x 0..2, the house 8..10 and the
            // road 16..24 from the origin, all inside the 25x5x3 clear area the fixture checked.
            var samples=new[]{MakeTree(origin),MakeHouse(origin+new Vector3Int(8,0,0)),MakeRoad(origin+new Vector3Int(16,0,0))};
            // Both flags start true and are ANDed per sample.
            report.inventoryUnchanged=true;report.sourceContentUnchanged=true;
            report.sources=new SourceReport[samples.Length];
            for(int n=0;n<samples.Length;n++)
            {
                var source=samples[n];
                foreach(var cell in source.cells)
                {
                    var item=cell.plank?plank:brick;
                    // First hotbar slot holding the cell's item; First throws if no slot holds it,
                    // which ends the run as a failure.
                    int slot=Enumerable.Range(0,root.Inventory.HotbarSlotCount).First(index=>root.Inventory.GetSlot(index).Item==root.Content.Resolve(item));
                    Require(root.TrySelectHotbar(slot),root.StatusMessage);
                    var target=source.origin+cell.offset;var address=Address(root,target);
                    // The target must already be loaded empty air before the mutation fixture
                    // runs.
                    Require(root.Environment.GetVoxelIndex(Center(target),out var air,out var airIndex,false) && air!=null && air.isPopulated && air.voxels[airIndex].isEmpty,"Sample target must be loaded air at "+target);
                    mutationFixture.Invoke(null,new object[]{root,address,false});
                    // One frame passes after the mutation fixture, then the target is checked
                    // again, since the world may change in that frame.
                    yield return null;
                    Require(root.Environment.GetVoxelIndex(Center(target),out air,out airIndex,false)&&air!=null&&air.isPopulated&&air.voxels[airIndex].isEmpty,"Target changed while positioning the actor at "+target);
                    // TryPlace receives the chunk and index from the recheck, not from the first
                    // lookup.
                    Require(root.TryPlace(air,airIndex),"Authority placement failed at "+target+": "+root.StatusMessage);
                }
                Require(root.TryGrantDesignMarker(),root.StatusMessage);
                // Clears any extraction state left from the previous sample before painting the
                // new selection.
                root.DesignExtraction.Cancel();
                // Tight box around the sample's cells; the tree covers origin..origin+(2,4,2),
                // 3x5x3 = 45 cells of which 9 are occupied.
                var selection=Bounds(source);
                var sourceBounds=selection;
                // One slot per box cell, filled in y, z, x order by CaptureSourceSnapshot and read
                // back in the same order by VerifySourceSnapshot.
                var voxels=new Voxel[(sourceBounds.Item2.x-sourceBounds.Item1.x+1)*(sourceBounds.Item2.y-sourceBounds.Item1.y+1)*(sourceBounds.Item2.z-sourceBounds.Item1.z+1)];
                var revisions=new uint[voxels.Length];
                CaptureSourceSnapshot(root,sourceBounds,voxels,revisions);
                // Inventory slots, inventory revision and save generation are captured so export
                // can be required to leave all three untouched.
                var inventory=root.Inventory.Slots.ToArray();var inventoryRevision=root.Inventory.Revision;var saveGeneration=root.SaveGeneration;
                var validateMethod=typeof(IxdeZaOfflineCompositionRoot).GetMethod("ValidateLoadedDesignBounds",BindingFlags.Instance|BindingFlags.NonPublic);
                // Wraps the root's private ValidateLoadedDesignBounds so TryPaintSelection can
                // check the painted box with it.
                Func<Vector3Int,Vector3Int,string> validate=(min,max)=>(string)validateMethod.Invoke(root,new object[]{min,max});
                Require(root.DesignExtraction.TryPaintSelection(selection.Item1,selection.Item2,true,validate),root.DesignExtraction.Status);
                Require(root.OpenDesignExtractionPanel(),"Could not open design panel.");
                // Single throws unless exactly one input field is named DesignName.
                panel.GetComponentsInChildren<InputField>(true).Single(field=>field.name=="DesignName").text=source.name;
                // Dropdown index 0 for tree, 1 for house and 2 for anything else, here the road.
                Field<Dropdown>(panel,"_category").value=source.category=="tree"?0:source.category=="house"?1:2;
                panel.Submit();
                // 30 seconds real time per export; the start time also feeds captureMilliseconds.
                float exportStarted=Time.realtimeSinceStartup;float exportDeadline=Time.realtimeSinceStartup+30;
                while(root.DesignExtraction.IsExporting&&Time.realtimeSinceStartup<exportDeadline)yield return null;
                // Fails on timeout or when no exported file exists.
                Require(!root.DesignExtraction.IsExporting&&File.Exists(root.DesignExtraction.ExportedPath),"Export failed: "+root.DesignExtraction.Status);
                var bytes=File.ReadAllBytes(root.DesignExtraction.ExportedPath);var document=VoxelDesignCodec.Decode(bytes);
                ValidateDocument(root,source,selection,document,brick,plank);
                // includedAir counts true entries of EmptyCells and excluded counts false entries
                // of IncludedCells; for the house the box is 3x4x3 = 36 with 31 occupied, giving 5
                // included air and 0 excluded.
                var sourceReport=new SourceReport{name=source.name,category=source.category,sha256=Hex(SHA256.Create().ComputeHash(bytes)),occupied=document.Cells.Count,includedAir=document.EmptyCells.Count(v=>v),excluded=document.IncludedCells.Count(v=>!v),width=selection.Item2.x-selection.Item1.x+1,height=selection.Item2.y-selection.Item1.y+1,depth=selection.Item2.z-selection.Item1.z+1,bounds=selection.Item1+".."+selection.Item2,voxelKeys=string.Join(",",document.Cells.Select(cell=>cell.Voxel.Value).Distinct()),captureMilliseconds=(Time.realtimeSinceStartup-exportStarted)*1000f};
                report.sources[n]=sourceReport;
                // Any change in voxel type, opacity, flags, colour of a filled cell, or chunk
                // revision inside the box throws.
                VerifySourceSnapshot(root,sourceBounds,voxels,revisions);
                Require(root.Inventory.Revision==inventoryRevision&&root.Inventory.Slots.SequenceEqual(inventory)&&root.SaveGeneration==saveGeneration,"Export changed inventory or save generation.");
                // Reached only when the Require above passed, so these flags stay true for each
                // finished sample.
                report.inventoryUnchanged&=root.Inventory.Revision==inventoryRevision&&root.Inventory.Slots.SequenceEqual(inventory);
                report.sourceContentUnchanged&=root.SaveGeneration==saveGeneration;
                // Copies go to a design-samples folder beside the report, named from the
                // lower-cased sample name.
                var directory=Path.Combine(Path.GetDirectoryName(reportPath),"design-samples");Directory.CreateDirectory(directory);
                File.WriteAllBytes(Path.Combine(directory,source.name.ToLowerInvariant()+".wndesign"),bytes);
                // The exported file is deleted after copying and the panel closed before the next
                // sample.
                File.Delete(root.DesignExtraction.ExportedPath);
                panel.RequestClose();
            }
        }
        /// <summary>
        /// Nine cells: a three-brick trunk at (1,0..2,1), a plank cross at height 3 and one plank
        /// on top; bounds 3x5x3.
        /// </summary>
        private static Sample MakeTree(Vector3Int at)
        {return new Sample{name="Tree",category="tree",origin=at,cells=new[]{
            new Cell(1,0,1),new Cell(1,1,1),new Cell(1,2,1),new Cell(1,3,1,true),new Cell(0,3,1,true),new Cell(2,3,1,true),
            new Cell(1,3,0,true),new Cell(1,3,2,true),new Cell(1,4,1,true)}};}
        /// <summary>
        /// Thirty-one bricks in a 3x4x3 box: full floor and top layers, side walls at x 0 and 2 on
        /// layers 1 and 2, plus (1,2,2), leaving five inner cells as air.
        /// </summary>
        private static Sample MakeHouse(Vector3Int at)
        {return new Sample{name="House",category="house",origin=at,cells=new[]{
            new Cell(0,0,0),new Cell(1,0,0),new Cell(2,0,0),new Cell(0,0,1),new Cell(1,0,1),new Cell(2,0,1),new Cell(0,0,2),new Cell(1,0,2),new Cell(2,0,2),
            new Cell(0,1,0),new Cell(2,1,0),new Cell(0,1,1),new Cell(2,1,1),new Cell(0,1,2),new Cell(2,1,2),
            new Cell(0,2,0),new Cell(2,2,0),new Cell(0,2,1),new Cell(2,2,1),new Cell(0,2,2),new Cell(1,2,2),new Cell(2,2,2),
            new Cell(0,3,0),new Cell(1,3,0),new Cell(2,3,0),new Cell(0,3,1),new Cell(1,3,1),new Cell(2,3,1),new Cell(0,3,2),new Cell(1,3,2),new Cell(2,3,2)}};}
        /// <summary>
        /// Nine bricks in a line along x at z offset 1, a 9x1x1 box with no air.
        /// </summary>
        private static Sample MakeRoad(Vector3Int at)
        {return new Sample{name="Road",category="road",origin=at,cells=Enumerable.Range(0,9).Select(x=>new Cell(x,0,1)).ToArray()};}
        /// <summary>
        /// Picks a 25x3 footprint around a solid cell near the player, populates every chunk the
        /// ground scan and samples touch, and finds the highest ground under the footprint. It then
        /// requires the five layers starting two above that ground to be clear air, and lays one
        /// brick per column one above that height, so every sample stands on a level layer.
        /// </summary>
        private static IEnumerator PrepareSampleFixture(IxdeZaOfflineCompositionRoot root,SampleFixture fixture,MethodInfo mutationFixture)
        {
            // x runs support.x-12..support.x+12 and z runs support.z-1..support.z+1.
            var support=FindLoadedSupport(root);var firstX=support.x-12;var firstZ=support.z-1;
            // >>4 turns a cell coordinate into its 16-cell chunk coordinate, flooring negatives:
            // -1>>4 is -1 and 15>>4 is 0.
            int firstChunkX=firstX>>4,lastChunkX=(firstX+24)>>4,firstChunkZ=firstZ>>4,lastChunkZ=(firstZ+2)>>4;
            // Chunk layers cover the ground scan from support.y+31 down to support.y-15; one
            // 120-second deadline is shared by all these chunks.
            int firstChunkY=(support.y-15)>>4,lastChunkY=(support.y+31)>>4;var populated=new List<string>();float populationDeadline=Time.realtimeSinceStartup+120;
            for(int cy=firstChunkY;cy<=lastChunkY;cy++)for(int cz=firstChunkZ;cz<=lastChunkZ;cz++)for(int cx=firstChunkX;cx<=lastChunkX;cx++)
            {
                // Each chunk is looked up by its centre cell, cx*16+8.
                var chunkPosition=new Vector3d(cx*16+8,cy*16+8,cz*16+8);var chunk=root.Environment.GetChunk(chunkPosition,true);
                // ChunkCheckArea is requested only for a missing or unpopulated chunk; the loop
                // below then polls once per frame.
                if(chunk==null||!chunk.isPopulated)root.Environment.ChunkCheckArea(chunkPosition,Vector3.zero,false);
                while((chunk==null||!chunk.isPopulated)&&Time.realtimeSinceStartup<populationDeadline){yield return null;chunk=root.Environment.GetChunk(chunkPosition,false);}
                // 4096 is 16x16x16 voxels, one full chunk.
                Require(chunk!=null&&chunk.isPopulated&&chunk.voxels!=null&&chunk.voxels.Length==4096,"Fixture source chunk failed to populate at "+cx+","+cy+","+cz+".");
                populated.Add(cx+":"+cy+":"+cz);
            }
            int maximumGround=int.MinValue;
            for(int z=firstZ;z<=firstZ+2;z++)for(int x=firstX;x<=firstX+24;x++)
            {
                bool foundGround=false;
                // Scanning downward, the first cell with content is that column's ground.
                // maximumGround keeps the highest of the 75 columns. A plant holds nothing up (a
                // block is refused on it), so its column counts one higher: air above it.
                for(int y=support.y+31;y>=support.y-15;y--)
                {
                    if(!root.Environment.GetVoxelIndex(Center(new Vector3Int(x,y,z)),out var chunk,out var index,false)||chunk==null||!chunk.isPopulated)
                        throw new InvalidOperationException("Prepared terrain sample is unavailable at "+x+","+y+","+z+".");
                    if(chunk.voxels[index].hasContent){maximumGround=Math.Max(maximumGround,chunk.voxels[index].type.isVegetation?y+1:y);foundGround=true;break;}
                }
                Require(foundGround,"No supported terrain found beneath sample footprint column "+x+","+z+".");
            }
            Require(maximumGround!=int.MinValue,"Could not determine terrain height under the sample footprint.");
            // Samples reach up to maximumGround+6 (origin at +2, five layers), so chunk layers
            // above the first range up to that height are populated with their own 60-second
            // deadline; if that height is already covered the loop runs zero times.
            int sourceTopChunkY=(maximumGround+6)>>4;float upperPopulationDeadline=Time.realtimeSinceStartup+60;
            for(int cy=lastChunkY+1;cy<=sourceTopChunkY;cy++)for(int cz=firstChunkZ;cz<=lastChunkZ;cz++)for(int cx=firstChunkX;cx<=lastChunkX;cx++)
            {
                var chunkPosition=new Vector3d(cx*16+8,cy*16+8,cz*16+8);var chunk=root.Environment.GetChunk(chunkPosition,true);
                if(chunk==null||!chunk.isPopulated)root.Environment.ChunkCheckArea(chunkPosition,Vector3.zero,false);
                while((chunk==null||!chunk.isPopulated)&&Time.realtimeSinceStartup<upperPopulationDeadline){yield return null;chunk=root.Environment.GetChunk(chunkPosition,false);}
                Require(chunk!=null&&chunk.isPopulated&&chunk.voxels!=null&&chunk.voxels.Length==4096,"Fixture source top chunk failed to populate at "+cx+","+cy+","+cz+".");
                populated.Add(cx+":"+cy+":"+cz);
            }
            fixture.terrainMaximumY=maximumGround;
            // The origin leaves one layer above the highest ground for the foundation and starts
            // the sample area on top of it.
            fixture.origin=new Vector3Int(firstX,maximumGround+2,firstZ);
            fixture.preparedChunks=populated.ToArray();
            // Every cell of the 25x5x3 box must be loaded and empty before anything is placed.
            for(int y=fixture.origin.y;y<fixture.origin.y+5;y++)for(int z=firstZ;z<=firstZ+2;z++)for(int x=firstX;x<=firstX+24;x++)
            {
                var c=new Vector3Int(x,y,z);
                Require(root.Environment.GetVoxelIndex(Center(c),out var chunk,out var index,false)&&chunk!=null&&chunk.isPopulated&&chunk.voxels[index].isEmpty,"Bounded 25x5x3 source area is not loaded clear air at "+c+".");
            }
            var brick=ContentKey.Parse("built_in:item/brick/block");
            // The foundation is brick only, so its slot is selected once before the loop.
            int brickSlot=Enumerable.Range(0,root.Inventory.HotbarSlotCount).First(index=>root.Inventory.GetSlot(index).Item==root.Content.Resolve(brick));
            Require(root.TrySelectHotbar(brickSlot),root.StatusMessage);
            for(int z=firstZ;z<=firstZ+2;z++)for(int x=firstX;x<=firstX+24;x++)
            {
                // One brick per column at maximumGround+1, 75 in all; lower columns keep air
                // beneath it but the top of the layer is level.
                var target=new Vector3Int(x,maximumGround+1,z);var address=Address(root,target);
                Require(root.Environment.GetVoxelIndex(Center(target),out var air,out var airIndex,false)&&air!=null&&air.isPopulated&&air.voxels[airIndex].isEmpty,"Foundation target is not loaded clear air at "+target+".");
                mutationFixture.Invoke(null,new object[]{root,address,false});
                yield return null;
                Require(root.Environment.GetVoxelIndex(Center(target),out air,out airIndex,false)&&air!=null&&air.isPopulated&&air.voxels[airIndex].isEmpty,"Foundation target changed before authority placement at "+target+".");
                Require(root.TryPlace(air,airIndex),"Authority foundation placement failed at "+target+": "+root.StatusMessage);
                fixture.foundationCells++;
            }
        }
        /// <summary>
        /// Searches a 17x11x17 box around the player's floored position, lowest y first, and
        /// returns the first loaded cell with content whose cell above is loaded empty air; throws
        /// if none qualifies.
        /// </summary>
        private static Vector3Int FindLoadedSupport(IxdeZaOfflineCompositionRoot root)
        {
            var center=Vector3Int.FloorToInt(root.Controller.transform.position);
            for(int y=center.y-8;y<=center.y+2;y++)for(int z=center.z-8;z<=center.z+8;z++)for(int x=center.x-8;x<=center.x+8;x++)
            {
                var c=new Vector3Int(x,y,z);
                if(root.Environment.GetVoxelIndex(Center(c),out var support,out var supportIndex,false)&&support!=null&&support.isPopulated&&support.voxels[supportIndex].hasContent
                   && root.Environment.GetVoxelIndex(Center(new Vector3Int(x,y+1,z)),out var air,out var airIndex,false)&&air!=null&&air.isPopulated&&air.voxels[airIndex].isEmpty)
                    return new Vector3Int(x,y,z);
            }
            throw new InvalidOperationException("No loaded supported terrain cell near the spawn was available to anchor the bounded sample fixture.");
        }
        /// <summary>
        /// World-space centre of a cell, so lookups land inside the intended voxel rather than on a
        /// boundary.
        /// </summary>
        private static Vector3d Center(Vector3Int cell){return new Vector3d(cell.x+.5,cell.y+.5,cell.z+.5);}
        /// <summary>
        /// Throws instead of returning a default when the cell is unloaded or has no address.
        /// </summary>
        private static VoxelAddress Address(IxdeZaOfflineCompositionRoot root,Vector3Int cell)
        {if(!root.Environment.GetVoxelIndex(Center(cell),out var chunk,out var index,false)||!root.TryGetAddress(chunk,index,out var address))throw new InvalidOperationException("Address unavailable: "+cell);return address;}
        /// <summary>
        /// Stores each cell's voxel and its chunk's revision in y, z, x order; throws on any
        /// unavailable cell.
        /// </summary>
        private static void CaptureSourceSnapshot(IxdeZaOfflineCompositionRoot root,(Vector3Int,Vector3Int) bounds,Voxel[] voxels,uint[] revisions)
        {int n=0;for(int y=bounds.Item1.y;y<=bounds.Item2.y;y++)for(int z=bounds.Item1.z;z<=bounds.Item2.z;z++)for(int x=bounds.Item1.x;x<=bounds.Item2.x;x++)
        {var c=new Vector3Int(x,y,z);if(!root.Environment.GetVoxelIndex(Center(c),out var chunk,out var index,false))throw new InvalidOperationException("Snapshot cell unavailable: "+c);if(!root.TryGetAddress(chunk,index,out var address))throw new InvalidOperationException("Snapshot address unavailable: "+c);voxels[n]=chunk.voxels[index];revisions[n++]=root.GetChunkRevision(address);}}
        /// <summary>
        /// Walks the box in the same y, z, x order so index n matches the capture; colour is
        /// compared only for cells that had content.
        /// </summary>
        private static void VerifySourceSnapshot(IxdeZaOfflineCompositionRoot root,(Vector3Int,Vector3Int) bounds,Voxel[] voxels,uint[] revisions)
        {int n=0;for(int y=bounds.Item1.y;y<=bounds.Item2.y;y++)for(int z=bounds.Item1.z;z<=bounds.Item2.z;z++)for(int x=bounds.Item1.x;x<=bounds.Item2.x;x++)
        {var c=new Vector3Int(x,y,z);if(!root.Environment.GetVoxelIndex(Center(c),out var chunk,out var index,false))throw new InvalidOperationException("Source cell unloaded during export: "+c);if(!root.TryGetAddress(chunk,index,out var address))throw new InvalidOperationException("Source address unavailable during export: "+c);var now=chunk.voxels[index];var revision=root.GetChunkRevision(address);var then=voxels[n];Require(revisions[n]==revision&&then.typeIndex==now.typeIndex&&then.opaque==now.opaque&&then.GetFlags()==now.GetFlags()&&(!then.hasContent||then.color.Equals(now.color)),"Source content or revision changed during export at "+c);n++;}}
        /// <summary>
        /// Componentwise min and max of the cell offsets, shifted by the sample origin; both
        /// corners are inclusive.
        /// </summary>
        private static (Vector3Int,Vector3Int) Bounds(Sample source)
        {var min=source.cells.Select(c=>c.offset).Aggregate(Vector3Int.Min);var max=source.cells.Select(c=>c.offset).Aggregate(Vector3Int.Max);return(source.origin+min,source.origin+max);}
        private static void ValidateDocument(IxdeZaOfflineCompositionRoot root,Sample source,(Vector3Int,Vector3Int) bounds,VoxelDesignDocument doc,ContentKey brick,ContentKey plank)
        {
            var width=bounds.Item2.x-bounds.Item1.x+1;var height=bounds.Item2.y-bounds.Item1.y+1;var depth=bounds.Item2.z-bounds.Item1.z+1;
            // Document origin and size must equal the selection box, and its occupied count the
            // sample's cell count.
            Require(doc.Category==source.category&&doc.Cells.Count==source.cells.Length&&doc.Origin.X==bounds.Item1.x&&doc.Origin.Y==bounds.Item1.y&&doc.Origin.Z==bounds.Item1.z&&doc.Size.X==width&&doc.Size.Y==height&&doc.Size.Z==depth,"Export category, occupied count, or bounds differ from source design.");
            // Offsets are made relative to the smallest offset on each axis to match the
            // document's local coordinates; for the road x stays as is and z 1 becomes 0.
            var expectedPositions=source.cells.Select(c=>Key(c.offset.x-source.cells.Min(v=>v.offset.x),c.offset.y-source.cells.Min(v=>v.offset.y),c.offset.z-source.cells.Min(v=>v.offset.z))).ToHashSet();
            var actualPositions=doc.Cells.Select(cell=>Key(cell.Local.X,cell.Local.Y,cell.Local.Z)).ToHashSet();
            Require(expectedPositions.SetEquals(actualPositions),"Export occupied cell mask differs from source geometry.");
            var blocks=Field<FrozenItemBlockCatalog>(root,"_itemBlockCatalog");
            // Maps an item to the key of the voxel declaration its frozen block binding points at;
            // throws when the item has no binding.
            string Voxel(ContentKey item)
            {
                Require(blocks.TryGetByItem(root.Content.Resolve(item),out var binding),"Source item has no frozen voxel binding: "+item);
                return root.Content.GetDeclaration(binding.Voxel).Key.Value;
            }
            // The palette must hold exactly the voxel keys of the materials used: two for the
            // tree, one for the house and the road.
            var expected=source.cells.Select(c=>Voxel(c.plank?plank:brick)).ToHashSet(StringComparer.Ordinal);
            var actual=doc.Palette.Select(key=>key.Value).ToHashSet(StringComparer.Ordinal);
            Require(expected.SetEquals(actual),"Export palette differs from source materials.");
            // Every unoccupied box cell must be included air and no cell excluded, so true
            // EmptyCells entries equal volume minus occupied cells.
            Require(doc.EmptyCells.Count(value=>value)==width*height*depth-source.cells.Length&&doc.IncludedCells.All(value=>value),"Export included-air or excluded-cell mask differs from selected source bounds.");
        }
        /// <summary>
        /// Lower-case hex with no separators, 64 characters for a SHA-256 hash.
        /// </summary>
        private static string Hex(byte[] bytes){return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
    }
}
