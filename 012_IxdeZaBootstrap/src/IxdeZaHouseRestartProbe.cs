/*
 * Runs a cold-restart check of the House template inside a Unity Player: each launch executes one
 * phase named on the command line, writes a JSON report and exits with 0 or 1. A supplies or
 * os-input launch starts a new save and fills the inventory, either by seeding and crafting on a
 * flattened fixture or by mining and crafting on natural terrain. Place, resave and verify
 * launches reload that save, compare it with the previous launch's report, and commit or re-check
 * the placement. Start drives Execute through a stack of nested enumerators, so helpers can return
 * coroutines, including ones obtained by reflection from IxdeZaPersistenceRestartProbe. The
 * os-input phase also relies on Update and LateUpdate, which pin the camera and count real key and
 * mouse presses while a stage name is set.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using UnityEngine; using UnityEngine.InputSystem;
using IxdeZa.Core.Content;using IxdeZa.Core.Entities;using IxdeZa.Core.Kernel;using IxdeZa.Core.Network;using IxdeZa.Core.Simulation;
using IxdeZa.Core.World;using IxdeZa.Integrations.VoxelPlay4;using IxdeZa.Packs.BuiltIn;using IxdeZa.UI;
namespace IxdeZa.Bootstrap{
/// <summary>
/// Execution order 300 makes this probe's Update and LateUpdate run after default-order scripts in
/// each frame.
/// </summary>
[DefaultExecutionOrder(300)] public sealed class IxdeZaHouseRestartProbe:MonoBehaviour{
/// <summary>
/// Flags for finding the private static helpers of IxdeZaPersistenceRestartProbe; if a lookup finds
/// nothing it returns null, and the following Invoke throws.
/// </summary>
const BindingFlags ProbeFlags=BindingFlags.Static|BindingFlags.NonPublic;
/// <summary>
/// Fixed anchor for the controlled fixture: chunk (-1,32,-1), local index 0. AnchorPosition turns
/// it into the voxel center (-15.5, 512.5, -15.5).
/// </summary>
static readonly VoxelAddress Anchor=new VoxelAddress(new ChunkCoord(-1,32,-1),0);
/// <summary>
/// Natural runs use the anchor stored in the report, which comes from FindNaturalSite or from the
/// previous launch. Controlled runs always use the fixed Anchor and ignore report.anchor.
/// </summary>
static VoxelAddress ReportAnchor(Report report){return report.natural?new VoxelAddress(new ChunkCoord(report.anchor.x,report.anchor.y,report.anchor.z),report.anchor.index):Anchor;}
/// <summary>
/// The local index layout is x + z*16 + y*256 inside a 16-voxel chunk, and adding 0.5 moves to the
/// voxel center. For example, index 273 in chunk (-1,32,-1) gives (-14.5, 513.5, -14.5).
/// </summary>
static Vector3 AnchorPosition(VoxelAddress a){return new Vector3(a.Chunk.X*16+a.LocalIndex%16+.5f,a.Chunk.Y*16+a.LocalIndex/256+.5f,a.Chunk.Z*16+a.LocalIndex/16%16+.5f);}
/// <summary>
/// Sums the item over all slots, so split stacks count together; an item that is absent gives 0.
/// </summary>
static int NaturalQuantity(IxdeZaOfflineCompositionRoot root,ContentKey key){return root.Inventory.Slots.Where(s=>s.Item==root.Content.Resolve(key)).Sum(s=>s.Quantity);}
/// <summary>
/// One planned write. voxel holds the content key, or "" for an empty cell; yaw is in quarter
/// turns; rgba packs red in the top byte, as ValidatePlaced shows when it unpacks it.
/// </summary>
[Serializable] public sealed class Cell{public int x,y,z,index,yaw;public string voxel;public uint rgba;}
/// <summary>
/// Cost rows are the plan's materials plus one row for the blueprint item. A Revision records a
/// chunk's committed revision so that later launches can require it to be unchanged.
/// </summary>
[Serializable] public sealed class Cost{public string item;public int quantity;}[Serializable] public sealed class Revision{public int x,y,z;public uint revision;}
/// <summary>
/// Counters for the OS phase. rPresses and rightPresses count presses outside the ui-block stage,
/// the ui-prefixed counters count presses during it, and the flags mark each stage that passed.
/// </summary>
[Serializable] public sealed class OsInputRecord{
 public string scope="Controlled terrain/raw inputs and fixed actor/camera; actual OS keys/click; no locomotion or natural supply proof.";
 public bool fullRotation,previewReadOnly,uiCaptured,uiBlocked,uiReleased,focusedCommit;
 public int rPresses,uiRPresses,rightPresses,uiRightPresses,previewVertices;}
/// <summary>
/// JsonUtility serializes this at the end of every launch. The next phase reads it back as its
/// prior and carries cells, costs, anchor, sources and receipt forward, so anything that must
/// persist has to be a public serializable field.
/// </summary>
[Serializable] public sealed class Report{
 public bool success;public string phase,failure,pack,world,contentHash,mappingHash,packSetHash,policyHash,scope="Controlled terrain/raw inputs; production crafting/commit; separate Player process.",inventory;
 /// <summary>
 /// natural and seed must match the prior report. unusedPlanks is the plank surplus left after
 /// natural crafting, and sampledColumns counts the terrain columns scanned for resources.
 /// </summary>
 public bool natural;public uint seed;public Cell anchor;public int unusedPlanks,checkedSources,sampledColumns;public OsInputRecord os;
 /// <summary>
 /// savedOwner* is the controller position recorded right after a save, and publishedOwner* is the
 /// position the restarted controller reports. The capture kind names which save produced the saved
 /// pose.
 /// </summary>
 public bool ownerPoseSaved,ownerPoseRestored,ownerFlightReset;public string ownerPoseCaptureKind;
 public float savedOwnerX,savedOwnerY,savedOwnerZ,publishedOwnerX,publishedOwnerY,publishedOwnerZ;
 public ulong actor,generation,receipt,highWater;public uint inventoryRevision;public int craftedUnits,materialUnits,checkedCells;
 public List<Cell> cells=new List<Cell>();public List<Cost> costs=new List<Cost>();public List<Revision> revisions=new List<Revision>();public List<Source> sources=new List<Source>();}
[Serializable] public sealed class Source{public int x,y,z,index;public string voxel,item;}
/// <summary>
/// Writes the partial report next to the final one, adding .progress.json to the path, so a long
/// natural run leaves a record even if it later fails or stalls.
/// </summary>
static void CaptureProgress(Report report){File.WriteAllText(Arg("--ixdeza-house-report=")+".progress.json",JsonUtility.ToJson(report,true));}
/// <summary>
/// Gathers the full House cost from natural terrain using production crafting. First it picks a
/// site and plan and works out how many logs, stones and soil to mine. It then mines one log and
/// one stone, crafts planks and a pickaxe, and selects the pickaxe. After that it mines the rest,
/// crafts planks, the blueprint and every construction material, checks the ledger, and re-verifies
/// the site.
/// </summary>
static IEnumerator PrepareNaturalSupplies(IxdeZaOfflineCompositionRoot root,Report report){
 // The inventory must start empty so that the quantity checks below see only what this method
 // adds. The distance anchor's position at this moment becomes the origin for both harvest
 // searches.
 Require(root.Inventory.Slots.All(s=>s.IsEmpty),"Natural supply must start with an empty inventory.");root.Environment.enabled=true;Vector3 origin=root.Environment.distanceAnchor.position;
 VoxelTemplatePlan plan=null;
 // FindNaturalSite runs as a nested coroutine. Its callback stores the anchor in the report and
 // keeps the plan, and it throws if no candidate qualifies.
 yield return FindNaturalSite(root,(anchor,proposal)=>{report.anchor=new Cell{x=anchor.Chunk.X,y=anchor.Chunk.Y,z=anchor.Chunk.Z,index=anchor.LocalIndex};plan=proposal;});
 // materialUnits is the number of construction units the plan consumes; the blueprint is added
 // below as an extra cost row.
 Require(plan!=null,"Missing complete natural plan.");var row=BuiltInTemplateCatalog.Rows.Single();report.materialUnits=plan.Materials.Values.Sum();report.cells=PlanCells(root,plan);
 report.costs=plan.Materials.Select(m=>new Cost{item=root.Content.GetDeclaration(m.Key).Key.Value,quantity=m.Value}).ToList();report.costs.Add(new Cost{item=row.Item.Value,quantity=1});
 // The single processing recipe that produces forest planks; its only ingredient is the raw log
 // item.
 var recipes=BuiltInCraftingContent.CreateRecipes();var process=recipes.Single(r=>r.ResultItemKey==BuiltInCraftingContent.ForestPlankItemKey&&r.Key.Value.StartsWith("built_in:recipe/process/",StringComparison.Ordinal));
 var log=process.Ingredients.Single().ItemKey;
 // Construction recipes are split into forest or stone ones, whose ingredient is planks or stone
 // blocks, and soil ones, matched by "/soil/" in the key.
 var construction=recipes.Where(r=>BuiltInCraftingContent.HouseConstructionRecipeKeys.Contains(r.Key)&&(r.Key.Value.EndsWith("/forest",StringComparison.Ordinal)||r.Key.Value.EndsWith("/stone",StringComparison.Ordinal))).ToArray();
 var soils=recipes.Where(r=>BuiltInCraftingContent.HouseConstructionRecipeKeys.Contains(r.Key)&&r.Key.Value.Contains("/soil/")).ToArray();
 // logs rounds (planks+2)/4 upward, so the arithmetic counts four planks per log plus two planks
 // beyond construction. For 100 construction planks, logs=(100+2+3)/4=26. stone sums what the
 // stone-block recipes must produce, and soil takes only the first soil recipe's planned quantity.
 int logs=(construction.Where(r=>r.Ingredients.Single().ItemKey==BuiltInCraftingContent.ForestPlankItemKey).Sum(r=>plan.Materials[root.Content.Resolve(r.ResultItemKey)])+2+3)/4,stone=construction.Where(r=>r.Ingredients.Single().ItemKey==BuiltInCraftingContent.StoneBlockItemKey).Sum(r=>plan.Materials[root.Content.Resolve(r.ResultItemKey)]),soil=plan.Materials[root.Content.Resolve(soils[0].ResultItemKey)];
 // Surplus planks: with 100 construction planks and 26 logs, 104-100-2=2 remain. ValidatePlaced
 // later expects exactly this remainder plus the pickaxe.
 report.unusedPlanks=logs*4-construction.Where(r=>r.Ingredients.Single().ItemKey==BuiltInCraftingContent.ForestPlankItemKey).Sum(r=>plan.Materials[root.Content.Resolve(r.ResultItemKey)])-2;
 // Voxels the plan reads are marked as harvested up front, so mining never touches the build site.
 var soilKeys=soils.Select(r=>r.Ingredients.Single().ItemKey).ToArray();var harvested=new HashSet<VoxelAddress>(plan.Reads.Keys);
 // Required counts are cumulative with report.sources, so this first pass gathers only one log and
 // one stone. The single process craft then supplies planks for the pickaxe recipe.
 root.Environment.enabled=true;yield return HarvestNaturalInputs(root,origin,log,soilKeys,new[]{1,1,0,0},report,harvested);CraftNatural(root,process);
 CraftNatural(root,recipes.Single(r=>r.ResultItemKey==BuiltInCraftingContent.PickaxeItemKey&&r.Ingredients.Any(i=>i.ItemKey==BuiltInCraftingContent.ForestPlankItemKey)));
 // The pickaxe must end up in a hotbar slot and be selected before the bulk harvest; if selection
 // fails, the root's status message is reported.
 int pick=Array.FindIndex(root.Inventory.Slots.ToArray(),s=>s.Item==root.Content.Resolve(BuiltInCraftingContent.PickaxeItemKey));Require(pick>=0&&pick<root.Inventory.HotbarSlotCount&&root.TrySelectHotbar(pick),root.StatusMessage);
 // The totals are {logs, stone+1, soil, 1 coal}, counting the first pass. One log has already been
 // processed, so logs-1 raw logs must remain.
 yield return HarvestNaturalInputs(root,origin,log,soilKeys,new[]{logs,stone+1,soil,1},report,harvested);Require(NaturalQuantity(root,log)==logs-1,"Unexpected raw log balance.");
 // The loop starts at 1 because one log was processed before the pickaxe; the blueprint is crafted
 // after all planks.
 for(int i=1;i<logs;i++)CraftNatural(root,process);CraftNatural(root,recipes.Single(r=>r.Key==BuiltInCraftingContent.HouseBlueprintRecipeKey));
 // One craft per planned unit, so craftedUnits can only match materialUnits if each craft yields a
 // single unit.
 foreach(var recipe in construction)for(int i=0;i<plan.Materials[root.Content.Resolve(recipe.ResultItemKey)];i++){CraftNatural(root,recipe);report.craftedUnits++;}
 // n is read once per soil recipe, so every raw soil of that kind is crafted, even beyond what the
 // plan needs.
 foreach(var recipe in soils)for(int i=0,n=NaturalQuantity(root,recipe.Ingredients.Single().ItemKey);i<n;i++){CraftNatural(root,recipe);report.craftedUnits++;}
 Require(report.craftedUnits==report.materialUnits,"Incomplete natural construction supply.");
 foreach(var cost in report.costs)Require(NaturalQuantity(root,ContentKey.Parse(cost.item))==cost.quantity,"Supply mismatch: "+cost.item);
 // The expected total is the materials, plus two single items (pickaxe and blueprint), plus the
 // surplus planks; any leftover raw item breaks the equality.
 Require(root.Inventory.Slots.Sum(s=>s.Quantity)==report.materialUnits+2+report.unusedPlanks,"Unexpected raw/material residue.");
 int blueprint=Array.FindIndex(root.Inventory.Slots.ToArray(),s=>s.Item==root.Content.Resolve(row.Item));Require(blueprint>=0&&blueprint<root.Inventory.HotbarSlotCount&&root.TrySelectHotbar(blueprint),root.StatusMessage);
 // Stands 14 units toward -Z and 0.5 above the anchor center, loads the surrounding chunks, then
 // disables the environment so the plan and sources are re-read against settled terrain before the
 // progress snapshot is written.
 root.Controller.MoveTo(AnchorPosition(ReportAnchor(report))+new Vector3(0,.5f,-14));yield return PreloadNaturalSite(root,ReportAnchor(report));root.Environment.enabled=false;
 ValidateNaturalPlan(root,report);ValidateNaturalSources(root,report);CaptureProgress(report);
}
/// <summary>
/// Crafting with ledger checks. It snapshots the revision and quantities, crafts once, and then
/// requires a replay with the same stale revision to be refused. Each ingredient must drop by
/// exactly its quantity and the result must rise by ResultQuantity; duplicate ingredient keys would
/// make ToDictionary throw.
/// </summary>
static void CraftNatural(IxdeZaOfflineCompositionRoot root,CraftingRecipeDefinition recipe){
 uint revision=root.Inventory.Revision;var counts=recipe.Ingredients.ToDictionary(i=>i.ItemKey,i=>NaturalQuantity(root,i.ItemKey));int before=NaturalQuantity(root,recipe.ResultItemKey);
 Require(root.TryCraftRecipe(recipe.Key,revision),recipe.Key+": "+root.StatusMessage);Require(!root.TryCraftRecipe(recipe.Key,revision),"Stale recipe replay duplicated output.");
 foreach(var input in recipe.Ingredients)Require(NaturalQuantity(root,input.ItemKey)==counts[input.ItemKey]-input.Quantity,"Incorrect recipe input debit.");
 Require(NaturalQuantity(root,recipe.ResultItemKey)==before+recipe.ResultQuantity,"Incorrect recipe output.");
}
/// <summary>
/// Converts plan writes to Cells in plan order; empty states become "" so they serialize.
/// </summary>
static List<Cell> PlanCells(IxdeZaOfflineCompositionRoot root,VoxelTemplatePlan plan){return plan.Writes.Select(w=>{var c=new Cell{x=w.Address.Chunk.X,y=w.Address.Chunk.Y,z=w.Address.Chunk.Z,index=w.Address.LocalIndex,voxel=w.State.Value.IsEmpty?"":root.Content.GetDeclaration(w.State.Value.Content).Key.Value,yaw=w.State.YawQuarterTurns,rgba=w.State.Rgba};return c;}).ToList();}
/// <summary>
/// Re-plans the House at the report's anchor with two quarter turns and requires the same writes,
/// appearance and costs, proving that gathering or a restart did not alter the site.
/// </summary>
static void ValidateNaturalPlan(IxdeZaOfflineCompositionRoot root,Report report){
 VoxelTemplatePlan current;Require(VoxelTemplatePlacement.TryPlan(Field<IVoxelTemplateReadView>(root,"_templateReadView"),new VoxelGridLayout(16),BuiltInTemplateCatalog.Rows.Single().Resolve(root.Content),ReportAnchor(report),2,out current)==VoxelTemplatePlanStatus.Ready,"Natural site no longer supports the complete House.");
 // The comparison uses each Cell's JSON text and is order-sensitive, so the plan must list its
 // writes in the same order as before.
 Require(PlanCells(root,current).Select(c=>JsonUtility.ToJson(c)).SequenceEqual(report.cells.Select(c=>JsonUtility.ToJson(c))),"Natural plan writes/appearance changed across gathering/restart.");
 // The +1 accounts for the blueprint row, which has no matching plan material.
 Require(current.Materials.Count+1==report.costs.Count&&current.Materials.All(m=>report.costs.Any(c=>c.item==root.Content.GetDeclaration(m.Key).Key.Value&&c.quantity==m.Value)),"Natural cost changed.");
}
/// <summary>
/// Once a receipt exists, sources inside the placed cells are skipped because the House overwrote
/// them. Every other harvested source must still read empty in the native backend after its chunk
/// is loaded; checkedSources counts the sources tested.
/// </summary>
static void ValidateNaturalSources(IxdeZaOfflineCompositionRoot root,Report report){
 var placed=report.receipt==0?new HashSet<VoxelAddress>():report.cells.Select(c=>new VoxelAddress(new ChunkCoord(c.x,c.y,c.z),c.index)).ToHashSet();var backend=Field<VoxelPlay4Backend>(root,"_backend");report.checkedSources=0;
 foreach(var source in report.sources){var address=new VoxelAddress(new ChunkCoord(source.x,source.y,source.z),source.index);if(placed.Contains(address))continue;LoadNaturalChunk(root,address);
  var current=default(VoxelValue);Require(backend.TryRead(address,out current)&&current.IsEmpty,"Harvested source was not restored empty: "+address);report.checkedSources++;}
}
/// <summary>
/// Tries candidate anchors at distances 64, 32, 96, 128 and then 16 blocks from the controller,
/// each in eight directions (four along the axes, four diagonal), for up to 40 candidates. For each
/// one it streams the area in and plans the House, then hands back the first Ready plan whose
/// material total lies in (634, 1146]. If none qualifies, it throws with every candidate's status.
/// </summary>
static IEnumerator FindNaturalSite(IxdeZaOfflineCompositionRoot root,Action<VoxelAddress,VoxelTemplatePlan> ready){
 var row=BuiltInTemplateCatalog.Rows.Single();Vector3 origin=root.Controller.transform.position;var statuses=new List<string>();foreach(int limit in new[]{64,32,96,128,16}){foreach((int,int)offset in new[]{new ValueTuple<int,int>(limit,0),new ValueTuple<int,int>(0,limit),new ValueTuple<int,int>(-limit,0),new ValueTuple<int,int>(0,-limit),new ValueTuple<int,int>(limit,limit),new ValueTuple<int,int>(-limit,limit),new ValueTuple<int,int>(limit,-limit),new ValueTuple<int,int>(-limit,-limit)}){
 // The anchor height is one above the highest terrain under any foundation cell, sampled at the
 // candidate position minus each cell's X/Z offset.
 int x=Mathf.FloorToInt(origin.x)+offset.Item1,z=Mathf.FloorToInt(origin.z)+offset.Item2;int top=row.Cells.Where(c=>c.Foundation).Max(c=>Mathf.FloorToInt(root.Environment.GetTerrainHeight((double)(x-c.X),(double)(z-c.Z),false)))+1;
 // Floor division keeps negative coordinates in the correct chunk. For example, x=-3, z=20, top=70
 // gives chunk (-1,4,1) and index 13+4*16+6*256=1613.
 int cx=Mathf.FloorToInt(x/16f),cy=Mathf.FloorToInt(top/16f),cz=Mathf.FloorToInt(z/16f);var anchor=new VoxelAddress(new ChunkCoord(cx,cy,cz),x-cx*16+(z-cz*16)*16+(top-cy*16)*256);
 // The environment stays disabled while planning and is re-enabled below when the candidate is
 // rejected, so streaming can resume for the next one.
 root.Controller.MoveTo(AnchorPosition(anchor)+new Vector3(0,.5f,-14));yield return PreloadNaturalSite(root,anchor);root.Environment.enabled=false;
 var status=VoxelTemplatePlacement.TryPlan(Field<IVoxelTemplateReadView>(root,"_templateReadView"),new VoxelGridLayout(16),row.Resolve(root.Content),anchor,2,out var plan);statuses.Add(anchor+":"+status);
 // yield break right after the callback ends the search at the first acceptable site.
 if(status==VoxelTemplatePlanStatus.Ready&&plan.Materials.Values.Sum()>634&&plan.Materials.Values.Sum()<=1146){ready(anchor,plan);yield break;}
 root.Environment.enabled=true;}}throw new InvalidOperationException("No complete natural site: "+string.Join(";",statuses));
}
/// <summary>
/// Loads a 5 by 5 block of chunk columns around the anchor, over a vertical span from below the
/// foundation to above the House, then waits for generation to settle. With top=70 and
/// FoundationDepth 3, the span covers chunk rows floor(50/16)=3 to floor(104/16)=6.
/// </summary>
static IEnumerator PreloadNaturalSite(IxdeZaOfflineCompositionRoot root,VoxelAddress anchor){
 root.Environment.enabled=true;var row=BuiltInTemplateCatalog.Rows.Single();
 int top=anchor.Chunk.Y*16+anchor.LocalIndex/256;
 for(int cx=anchor.Chunk.X-2;cx<=anchor.Chunk.X+2;cx++)for(int cz=anchor.Chunk.Z-2;cz<=anchor.Chunk.Z+2;cz++)for(int cy=Mathf.FloorToInt((top-row.FoundationDepth-17)/16f);cy<=Mathf.FloorToInt((top+34)/16f);cy++)LoadNaturalChunk(root,new VoxelAddress(new ChunkCoord(cx,cy,cz),0));
 var busy=typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress",BindingFlags.Instance|BindingFlags.NonPublic);float deadline=Time.realtimeSinceStartup+120;
 // Waits at least 30 frames, then until no trees are queued and the root reports no generation
 // work. Reaching 120 real seconds first throws.
 for(int frame=0;frame<30||root.Environment.treesInCreationQueueCount!=0||(bool)busy.Invoke(root,null);frame++){Require(Time.realtimeSinceStartup<deadline,"Natural publication timeout.");yield return null;}
}
/// <summary>
/// Returns the chunk holding the address, loading it if needed; callers index its voxels with the
/// address's LocalIndex.
/// </summary>
static VoxelPlay.VoxelChunk LoadNaturalChunk(IxdeZaOfflineCompositionRoot root,VoxelAddress a){
 // Calls a private static method of IxdeZaPersistenceRestartProbe by reflection, so a renamed
 // method makes this throw.
 return (VoxelPlay.VoxelChunk)typeof(IxdeZaPersistenceRestartProbe).GetMethod("GetOrLoadChunk",ProbeFlags).Invoke(null,new object[]{root.Environment,a});
}
/// <summary>
/// Mines natural voxels until the cumulative count in each category (0 log, 1 stone, 2 soil, 3
/// coal) reaches required. It scans square rings of terrain columns 16 blocks apart, up to 24 rings
/// out from origin, and gathers chunks in batches of eight columns. Each matching voxel is broken
/// and its drop picked up through the persistence probe's helpers, and the item, chunk-revision and
/// inventory-revision ledger is checked after every break.
/// </summary>
static IEnumerator HarvestNaturalInputs(IxdeZaOfflineCompositionRoot root,Vector3 origin,ContentKey log,ContentKey[] soils,int[] required,Report report,HashSet<VoxelAddress> harvested){
 var targets=new Dictionary<int,(ContentKey,ContentKey,int)>();
 // Maps each voxel type index to (voxel key, item key, category). Stone items come from the
 // solid-rock voxel; every other item key has ":item/" swapped for ":voxel/". If two entries
 // resolve to one type index, Add throws.
 foreach(var pair in new[]{(log,0),(BuiltInCraftingContent.StoneBlockItemKey,1)}.Concat(soils.Select(k=>(k,2))).Concat(new[]{(BuiltInCraftingContent.CoalItemKey,3)})){var voxel=pair.Item1==BuiltInCraftingContent.StoneBlockItemKey?BuiltInNaturalResourceProfile.SolidRockVoxelKey:ContentKey.Parse(pair.Item1.Value.Replace(":item/",":voxel/"));targets.Add(root.ResolveSceneProbeVoxel(voxel).index,(voxel,pair.Item1,pair.Item2));}
 // Counts start from sources already in the report, which makes required cumulative across both
 // calls.
 var counts=new int[4];foreach(var source in report.sources)counts[source.item==log.Value?0:source.item==BuiltInCraftingContent.StoneBlockItemKey.Value?1:source.item==BuiltInCraftingContent.CoalItemKey.Value?3:2]++;
 var chunks=new List<(VoxelPlay.VoxelChunk,VoxelPlay.Vector3d)>();int sampled=0;float deadline=Time.realtimeSinceStartup+1200;
 // Satisfied() is tested in every loop head, so the scan stops as soon as all categories are met.
 // The 1200-second deadline covers the whole call.
 for(int r=0;r<=24&&!Satisfied();r++)for(int dz=-r;dz<=r&&!Satisfied();dz++)for(int dx=-r;dx<=r&&!Satisfied();dx++){
  Require(Time.realtimeSinceStartup<deadline,"Natural supply deadline.");
  // Only cells on the ring's edge are visited (Chebyshev distance r). The terrain height picks a
  // chunk row, and chunks from two rows above it to four rows below it are requested.
  if(Mathf.Max(Mathf.Abs(dx),Mathf.Abs(dz))!=r)continue;double x=origin.x+dx*16,z=origin.z+dz*16;int cy=Mathf.FloorToInt(root.Environment.GetTerrainHeight(x,z,false)/16f);
  // Each chunk's position is stored with it, so a chunk whose position has changed by scan time is
  // skipped.
  for(int cy2=cy+2;cy2>=cy-4;cy2--){var chunk=root.Environment.GetChunk(new VoxelPlay.Vector3d(x,cy2*16+8,z),true);if(chunk!=null)chunks.Add((chunk,chunk.position));}
  sampled++;report.sampledColumns++;
  // Scanning waits until eight columns are gathered, or until the last column of ring 24
  // (dx=dz=24) is reached, then yields two frames before reading voxels.
  if(sampled<8&&(r!=24||dx!=r||dz!=r))continue;yield return null;yield return null;
  var matches=new List<(VoxelAddress,ContentKey,ContentKey,int)>();
  foreach(var item in chunks){var chunk=item.Item1;if(chunk==null||chunk.position!=item.Item2||!chunk.isPopulated||chunk.voxels==null)continue;
   for(int i=0;i<chunk.voxels.Length;i++)if(chunk.voxels[i].hasContent&&targets.TryGetValue(chunk.voxels[i].typeIndex,out var target)&&counts[target.Item3]<required[target.Item3]&&root.TryGetAddress(chunk,i,out var address)&&!harvested.Contains(address))matches.Add((address,target.Item1,target.Item2,target.Item3));}
  // Matches are handled category by category, logs first. Counts and the harvested set are
  // re-checked because the list can hold more matches than are still needed.
  foreach(var match in matches.OrderBy(t=>t.Item4)){if(counts[match.Item4]>=required[match.Item4]||harvested.Contains(match.Item1))continue;
   // Wood first goes through WaitForNaturalWood; the enumerator it returns is run by Start's stack
   // driver like any nested coroutine.
   if(match.Item4==0)yield return typeof(IxdeZaPersistenceRestartProbe).GetMethod("WaitForNaturalWood",ProbeFlags).Invoke(null,new object[]{root,match.Item1,log});
   // Reloads the chunk and requires the voxel to still have the matched type before breaking it.
   Require(LoadNaturalChunk(root,match.Item1).voxels[match.Item1.LocalIndex].typeIndex==root.ResolveSceneProbeVoxel(match.Item2).index,"Natural source changed after streaming.");
   int before=NaturalQuantity(root,match.Item3);uint revision=root.GetChunkRevision(match.Item1),inventory=root.Inventory.Revision;
   yield return typeof(IxdeZaPersistenceRestartProbe).GetMethod("BreakAndPickup",ProbeFlags).Invoke(null,new object[]{root,match.Item1});
   // One break must add exactly one item and raise both the chunk revision and the inventory
   // revision by one.
   Require(NaturalQuantity(root,match.Item3)==before+1&&root.GetChunkRevision(match.Item1)==revision+1&&root.Inventory.Revision==inventory+1,"Natural break/drop/pickup ledger mismatch.");
   harvested.Add(match.Item1);counts[match.Item4]++;report.sources.Add(new Source{x=match.Item1.Chunk.X,y=match.Item1.Chunk.Y,z=match.Item1.Chunk.Z,index=match.Item1.LocalIndex,voxel=match.Item2.Value,item=match.Item3.Value});
   // Every tenth source writes the progress file and logs the running count.
   if(report.sources.Count%10==0){CaptureProgress(report);Debug.Log("HOUSE_NATURAL harvested="+report.sources.Count);}}
  chunks.Clear();sampled=0;
 }
 // The failure message carries the per-category counts and the world seed.
 Require(Satisfied(),"Natural supply shortfall: "+string.Join(",",counts)+"; seed="+report.seed);
 bool Satisfied()=>required.Select((v,i)=>counts[i]>=v).All(v=>v);
}

/// <summary>
/// Runs the os-input phase on the controlled fixture, using real OS key and mouse presses counted
/// by LateUpdate. Four R presses must rotate the preview through a full turn without touching
/// inventory, save or receipts. With the inventory UI open, one R and one right-click must be
/// swallowed. After Escape, two more R presses and one right-click must commit the House with a
/// single receipt at two quarter turns. The ready-marker path must be absolute, and each stage
/// waits up to 300 real seconds.
/// </summary>
IEnumerator RunOsInput(IxdeZaOfflineCompositionRoot root,Report report){Require(!report.natural,"OS mode uses a controlled fixture; do not mix natural scope.");_osReady=Arg("--ixdeza-house-os-ready=");Require(Path.IsPathRooted(_osReady),"Absolute OS ready marker required.");
// Setting _osRoot and _osReport enables Update and LateUpdate once _osStage is set. Free look
// changes the scope text and lets the camera move after the first pinned pose.
_osRoot=root;_osReport=report;report.os=new OsInputRecord();_osFreeLook=Arg("--ixdeza-house-os-free-look=")=="true";if(_osFreeLook)report.os.scope="Controlled terrain/raw inputs and initial pose; free player camera/movement; actual OS keys/click; no natural supply proof.";report.scope=report.os.scope;root.Controller.isFlying=true;root.Controller.enabled=true;root.Environment.enabled=true;root.Environment.input.enabled=true;
 var authority=Field<VoxelTemplateAuthority>(root,"_templateAuthority");var before=root.Inventory;ulong generation=root.SaveGeneration;
 // TemplateTurns wraps at four, so the fourth press expects 0 (rotation & 3). The loop waits until
 // focus, turns and press count agree, then requires the count to be exact.
 for(int rotation=1;rotation<=4;rotation++){_osStage="rotate-"+(rotation*90);var deadline=Time.realtimeSinceStartup+300f;while((!_osFocused||root.TemplateTurns!=(rotation&3)||report.os.rPresses<rotation)&&Time.realtimeSinceStartup<deadline)yield return null;
 Require(_osFocused&&root.TemplateTurns==(rotation&3)&&report.os.rPresses==rotation,"OS rotation did not advance exactly once.");
 // Both the selected template and an anchor under the pinned camera must resolve.
 VoxelAddress aim=default;Require(root.TryReadSelectedTemplate(out var use)&&root.TryReadTemplateAnchor(use,out aim),"Missing loaded top-face ray.");
 Require(root.ReadTemplatePreview(use,aim,out var plan)==VoxelTemplatePlanStatus.Ready&&root.HasTemplateMaterials(use,plan),"OS preview must be a complete affordable plan.");
 // A short real-time wait passes before the preview view and mesh are inspected.
 yield return new WaitForSecondsRealtime(.35f);
 // The preview object must be active in the hierarchy, have a mesh with vertices, and carry no
 // Collider component.
 var preview=Field<IxdeZaGameplayHud>(root,"_playerUi").GetComponent<IxdeZaTemplatePreview>();var view=Field<GameObject>(preview,"_view");var mesh=Field<Mesh>(preview,"_mesh");Require(view!=null&&view.activeInHierarchy&&mesh!=null&&mesh.vertexCount>0&&view.GetComponent<Collider>()==null,"Preview geometry missing or introduced a collider.");report.os.previewVertices=mesh.vertexCount;
 // Rotation and preview must be read-only: same slots and revision, same save generation, and no
 // receipts.
 Require(root.Inventory.Slots.SequenceEqual(before.Slots)&&root.Inventory.Revision==before.Revision&&root.SaveGeneration==generation&&authority.CaptureCheckpoint().Receipts.Count==0,"Rotation/preview mutated inventory, world save or receipt.");
 yield return CaptureOsFrame("rotation-"+(rotation*90));}
 report.os.fullRotation=report.os.previewReadOnly=true;
 // Stage ui-open waits for the inventory UI to suppress gameplay input.
 var ui=Field<IxdeZaGameplayHud>(root,"_playerUi");_osStage="ui-open";var uiDeadline=Time.realtimeSinceStartup+300f;while(!ui.GameplayInputSuppressed&&Time.realtimeSinceStartup<uiDeadline)yield return null;Require(ui.GameplayInputSuppressed,"OS inventory key did not capture input.");report.os.uiCaptured=true;
 // During ui-block, LateUpdate routes presses to the ui counters. The wait also requires the right
 // button to be released again.
 _osStage="ui-block";uiDeadline=Time.realtimeSinceStartup+300f;while((report.os.uiRightPresses==0||report.os.uiRPresses==0||Mouse.current.rightButton.isPressed)&&Time.realtimeSinceStartup<uiDeadline)yield return null;
 // After three more frames, TemplateTurns must still be 0 from the fourth rotation, nothing may be
 // spent or saved, and the preview must be hidden.
 yield return null;yield return null;yield return null;Require(report.os.uiRightPresses==1&&report.os.uiRPresses==1&&ui.GameplayInputSuppressed&&root.TemplateTurns==0&&root.Inventory.Slots.SequenceEqual(before.Slots)&&root.Inventory.Revision==before.Revision&&root.SaveGeneration==generation&&authority.CaptureCheckpoint().Receipts.Count==0,"UI-captured OS rotation/right-click reached authority.");Require(!Field<GameObject>(ui.GetComponent<IxdeZaTemplatePreview>(),"_view").activeInHierarchy,"UI-captured preview stayed visible.");report.os.uiBlocked=true;
 yield return CaptureOsFrame("ui-blocked");_osStage="ui-close";uiDeadline=Time.realtimeSinceStartup+300f;while(ui.GameplayInputSuppressed&&Time.realtimeSinceStartup<uiDeadline)yield return null;Require(!ui.GameplayInputSuppressed,"OS Escape did not release UI input.");report.os.uiReleased=true;
 // The press counters keep running after Escape, so the fifth and sixth R presses must give turns
 // 1 and 2.
 for(int rotation=1;rotation<=2;rotation++){_osStage="place-rotate-"+(rotation*90);var deadline=Time.realtimeSinceStartup+300f;while((!_osFocused||root.TemplateTurns!=rotation||report.os.rPresses<4+rotation)&&Time.realtimeSinceStartup<deadline)yield return null;Require(_osFocused&&root.TemplateTurns==rotation&&report.os.rPresses==4+rotation,"Placement rotation missing.");}
 // The final preview at the aimed anchor defines the cells and costs that the click must commit.
 VoxelAddress anchor=default;Require(root.TryReadSelectedTemplate(out var finalUse)&&root.TryReadTemplateAnchor(finalUse,out anchor),"Missing placement ray.");Require(root.ReadTemplatePreview(finalUse,anchor,out var final)==VoxelTemplatePlanStatus.Ready,"Incomplete placement proposal.");
 report.cells=PlanCells(root,final);report.costs=final.Materials.Select(m=>new Cost{item=root.Content.GetDeclaration(m.Key).Key.Value,quantity=m.Value}).ToList();report.costs.Add(new Cost{item=finalUse.Item.Value,quantity=1});report.materialUnits=final.Materials.Values.Sum();
 // Builds the expected balance per item key after placement: the pre-placement inventory minus
 // each cost row, including the blueprint. A cost item missing from the inventory makes the
 // indexer throw.
 var expectedCost=before.Slots.Where(s=>!s.IsEmpty).GroupBy(s=>s.Item).ToDictionary(g=>root.Content.GetDeclaration(g.Key).Key.Value,g=>g.Sum(s=>s.Quantity));foreach(var cost in report.costs)expectedCost[cost.item]-=cost.quantity;
 // Stage place waits for the first receipt, produced by the focused right-click.
 _osStage="place";var placeDeadline=Time.realtimeSinceStartup+300f;while(authority.CaptureCheckpoint().Receipts.Count==0&&Time.realtimeSinceStartup<placeDeadline)yield return null;
 // There must be exactly one right press while focused and exactly one extra save generation.
 Require(report.os.rightPresses==1&&_osFocused&&root.SaveGeneration==generation+1,"Focused OS click did not durable-commit exactly once.");var receipt=authority.CaptureCheckpoint().Receipts.Single();
 // The receipt must match the previewed anchor, two quarter turns, sequence 1 and non-creative
 // mode, and every cost row must match.
 Require(receipt.Anchor==anchor&&receipt.QuarterTurns==2&&receipt.Sequence==1&&!receipt.Creative&&receipt.Costs.Count==report.costs.Count&&report.costs.All(c=>receipt.Costs[ContentKey.Parse(c.item)]==c.quantity),"OS placement receipt/ledger differs from the visible plan.");
 Require(root.Inventory.Slots.Sum(s=>s.Quantity)==expectedCost.Values.Sum()&&expectedCost.All(k=>NaturalQuantity(root,ContentKey.Parse(k.Key))==k.Value),"OS placement inventory debit mismatch.");report.receipt=receipt.Id.Value;report.os.focusedCommit=true;
 // Each previewed cell must exist in the backend with the same content key. Non-empty cells are
 // also compared in the loaded chunk for texture rotation and color, with rgba unpacked from the
 // top byte down; for example, 0x11223344 becomes (0x11,0x22,0x33,0x44).
 var backend=Field<VoxelPlay4Backend>(root,"_backend");foreach(var e in report.cells){var address=new VoxelAddress(new ChunkCoord(e.x,e.y,e.z),e.index);var cell=default(VoxelValue);Require(backend.TryRead(address,out cell)&&(cell.IsEmpty?"":root.Content.GetDeclaration(cell.Content).Key.Value)==e.voxel,"OS accepted native cell differs from preview.");if(!cell.IsEmpty){var actual=LoadNaturalChunk(root,address).voxels[e.index];Require(actual.GetTextureRotation()==e.yaw&&actual.color.Equals(new Color32((byte)(e.rgba>>24),(byte)(e.rgba>>16),(byte)(e.rgba>>8),(byte)e.rgba)),"OS accepted appearance differs from preview.");}report.checkedCells++;}
 // Clearing _osStage switches Update and LateUpdate off for the rest of the launch.
 _osStage="placed";yield return new WaitForSecondsRealtime(2);yield return CaptureOsFrame("placed");_osStage=null;
}
/// <summary>
/// Saves a PNG named after the stage next to the report file, then waits up to 60 frames for it to
/// appear, because the screenshot is not written immediately.
/// </summary>
static IEnumerator CaptureOsFrame(string name){string path=Path.Combine(Path.GetDirectoryName(Arg("--ixdeza-house-report=")),name+".png"); yield return new WaitForEndOfFrame(); ScreenCapture.CaptureScreenshot(path); yield return new WaitForEndOfFrame();for(int frame=0;frame<60&&!File.Exists(path);frame++)yield return null;Require(File.Exists(path),"Rendered OS frame capture missing.");}
/// <summary>
/// Counts as focused only if the application has focus and the environment input is both enabled
/// and focused.
/// </summary>
bool _osFocused=>Application.isFocused&&_osRoot.Environment.input.enabled&&_osRoot.Environment.input.focused;IxdeZaOfflineCompositionRoot _osRoot;Report _osReport;string _osStage,_osReady;bool _osFreeLook,_osPoseSet;
/// <summary>
/// During the OS phase, pins the controller and camera every frame to a fixed pose, looking toward
/// the anchor column at x=-15.5. With free look, the pose is set only once.
/// </summary>
void Update(){if(_osRoot==null||_osStage==null)return;if(_osFreeLook&&_osPoseSet)return;_osRoot.Controller.MoveTo(new Vector3(-2.5f,512.5f,-15.5f));var camera=_osRoot.Environment.cameraMain;camera.transform.position=new Vector3(-2.5f,516f,-15.5f);camera.transform.LookAt(new Vector3(-15.5f,509.9f,-15.5f));_osRoot.Controller.UpdateLook();_osPoseSet=true;}
/// <summary>
/// Counts fresh R and right-button presses, into the ui counters only during ui-block, and rewrites
/// the ready-marker file every frame with the stage, focus, aim, turns, press counters, generation
/// and status.
/// </summary>
void LateUpdate(){if(_osRoot==null||_osStage==null)return;var os=_osReport.os;if(Keyboard.current?.rKey.wasPressedThisFrame==true){if(_osStage=="ui-block")os.uiRPresses++;else os.rPresses++;}if(Mouse.current?.rightButton.wasPressedThisFrame==true){if(_osStage=="ui-block")os.uiRightPresses++;else os.rightPresses++;}var ui=Field<IxdeZaGameplayHud>(_osRoot,"_playerUi");bool aimed=_osRoot.TryReadSelectedTemplate(out var use)&&_osRoot.TryReadTemplateAnchor(use,out _);File.WriteAllText(_osReady,"stage="+_osStage+"\nfocused="+_osFocused+"\naimed="+aimed+"\nturns="+_osRoot.TemplateTurns+"\nuiCaptured="+ui.GameplayInputSuppressed+"\nrPresses="+os.rPresses+"\nuiRPresses="+os.uiRPresses+"\nrightPresses="+os.rightPresses+"\nuiRightPresses="+os.uiRightPresses+"\ngeneration="+_osRoot.SaveGeneration+"\nstatus="+_osRoot.StatusMessage+"\n");}

/// <summary>
/// Runs before the first scene loads and adds the probe only when a phase argument is present;
/// DontDestroyOnLoad keeps it alive across scene loads.
/// </summary>
[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]static void Install(){if(Arg("--ixdeza-house-phase=")==null)return;var o=new GameObject("House cold restart fixture");DontDestroyOnLoad(o);o.AddComponent<IxdeZaHouseRestartProbe>();}
/// <summary>
/// runInBackground keeps frames running without focus. The stack runs nested enumerators inline
/// within one Unity coroutine and hands only non-enumerator yields to Unity. An exception at any
/// level ends the run and records the failure.
/// </summary>
IEnumerator Start(){Application.runInBackground=true;var report=new Report{phase=Arg("--ixdeza-house-phase="),natural=Arg("--ixdeza-house-natural=")=="true"};if(report.natural)report.scope="Natural terrain/inputs; fixture actor positioning; real mining clock; production crafting/commit; separate Player process.";var coroutines=new Stack<IEnumerator>();coroutines.Push(Execute(report));
 // Finished enumerators are popped and disposed, so their finally blocks run. Failures are also
 // passed to the allocator diagnostics.
 try{while(coroutines.Count>0){IEnumerator coroutine=coroutines.Peek();bool advanced;try{advanced=coroutine.MoveNext();}catch(Exception exception){IxdeZaAllocatorFailureDiagnostics.NotifyFailure(exception);report.failure=exception.ToString();break;}if(!advanced){IDisposable disposable=coroutines.Pop() as IDisposable;disposable?.Dispose();continue;}if(coroutine.Current is IEnumerator nested){coroutines.Push(nested);continue;}yield return coroutine.Current;}}
 finally{while(coroutines.Count>0){IDisposable disposable=coroutines.Pop() as IDisposable;disposable?.Dispose();}}
 // The final report is written even after a failure. The exit code is 0 only when success was set
 // and no failure was recorded, and an error while writing forces 1.
 try{string path=Arg("--ixdeza-house-report=");Require(Path.IsPathRooted(path),"Absolute report path required.");Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,JsonUtility.ToJson(report,true));}catch(Exception error){report.success=false;Debug.LogError(error);}IxdeZaApplicationExit.Request(report.success&&report.failure==null?0:1);
}
/// <summary>
/// Executes one phase. Launches chain supplies → place → resave → verify, each checking the report
/// of the one before; os-input instead places the House within its own new save. success is set
/// only at the very end, so any failed Require leaves it false.
/// </summary>
IEnumerator<object> Execute(Report report){
 // Supplies and os-input need a new-identity launch; the other phases need a load launch.
 Require(Path.IsPathRooted(Arg("--ixdeza-persistence-base=")),"Isolated save path required.");Require(new[]{"supplies","place","resave","verify","os-input"}.Contains(report.phase),"Unknown phase.");Require(Arg("--ixdeza-identity-offline=")==(report.phase=="supplies"||report.phase=="os-input"?"new":"load"),"Launch kind must match phase.");
 float deadline=Time.realtimeSinceStartup+240;IxdeZaOfflineCompositionRoot root=null;var busy=typeof(IxdeZaOfflineCompositionRoot).GetMethod("HasGenerationWorkInProgress",BindingFlags.Instance|BindingFlags.NonPublic);
 // Polls for up to 240 real seconds for a ready root with a controller and no generation work,
 // throwing if the runtime has stopped.
 while(Time.realtimeSinceStartup<deadline){root=FindAnyObjectByType<IxdeZaOfflineCompositionRoot>();IxdeZaAttachmentRestartProbe.ThrowIfRuntimeStopped(root);if(root!=null&&root.IsReady&&root.Controller!=null&&(bool)busy.Invoke(root,null)==false)break;yield return null;}
 Require(root!=null&&root.IsReady&&Time.realtimeSinceStartup<deadline,"Runtime readiness timeout.");Require(root.GameplayMode==WorldGameplayMode.Standard,"Only Standard scope is accepted.");
 // The restored owner pose must already be applied and flight switched off before the fixture
 // runs.
 var owner=root.Controller as VoxelPlay4SpawnAwareFirstPersonController;Require(owner!=null&&!owner.IsOwnerPositionRestorePending&&!root.Controller.isFlying,"Owner pose/flight startup did not complete.");report.ownerFlightReset=true;
 // Disabling the root, controller and environment stops their per-frame updates; the probe
 // re-enables the environment only where it needs streaming.
 root.enabled=false;root.Controller.enabled=false;root.Environment.enabled=false;
 // Later phases require this identity and provenance to equal the prior report's.
 report.pack=root.ActivePackId.Value;report.world=Field<WorldId>(root,"_identityWorldId").ToString();report.actor=root.ActorEntityId.Value;report.contentHash=root.Content.ContentHash.ToString();report.mappingHash=root.Content.MappingHash.ToString();report.packSetHash=root.ActivePackSetHash.ToString();var row=BuiltInTemplateCatalog.Rows.Single();report.policyHash=row.SourceHash.ToString();report.generation=root.SaveGeneration;report.highWater=root.EntityHighWaterMark;report.inventoryRevision=root.Inventory.Revision;report.inventory=InventoryIdentity(root);report.seed=Field<uint>(root,"_identityGenerationSeed");
 var authority=Field<VoxelTemplateAuthority>(root,"_templateAuthority");var backend=Field<VoxelPlay4Backend>(root,"_backend");var revisions=Field<ChunkRevisionStore>(root,"_chunkRevisions");
 // The new save must be generation 1, and crafting must place nothing. SaveNow commits the
 // supplies, and the pose is recorded right after it.
 if(report.phase=="supplies"||report.phase=="os-input"){Require(!root.HasRestoredSave&&root.SaveGeneration==1,"Prepare requires a new family.");if(report.natural)yield return PrepareNaturalSupplies(root,report);else PrepareControlledSupplies(root,report);Require(authority.CaptureCheckpoint().Receipts.Count==0,"Crafting cannot place a template.");Require(root.SaveNow(),root.StatusMessage);RecordOwnerPose(root,report,"ordinary-supplies");if(report.phase=="os-input")yield return RunOsInput(root,report);}
 else{string priorPath=Arg("--ixdeza-house-prior=");Require(Path.IsPathRooted(priorPath),"Prior report path required.");var prior=JsonUtility.FromJson<Report>(File.ReadAllText(priorPath));Require(prior.success&&string.IsNullOrEmpty(prior.failure)&&prior.pack==report.pack&&prior.world==report.world&&prior.actor==report.actor&&prior.contentHash==report.contentHash&&prior.mappingHash==report.mappingHash&&prior.packSetHash==report.packSetHash&&prior.policyHash==report.policyHash,"Stable identity/provenance changed across cold process.");Require(prior.natural==report.natural&&prior.seed==report.seed,"Natural mode/seed changed.");var priorPose=new Vector3(prior.savedOwnerX,prior.savedOwnerY,prior.savedOwnerZ);Require(prior.ownerPoseSaved&&owner.LastPublishedOwnerPosition.Equals(priorPose),"Cold owner pose differs before template fixture relocation: expected="+priorPose.ToString("R")+" published="+owner.LastPublishedOwnerPosition.ToString("R"));report.ownerPoseRestored=true;report.publishedOwnerX=owner.LastPublishedOwnerPosition.x;report.publishedOwnerY=owner.LastPublishedOwnerPosition.y;report.publishedOwnerZ=owner.LastPublishedOwnerPosition.z;report.ownerPoseSaved=prior.ownerPoseSaved;report.savedOwnerX=prior.savedOwnerX;report.savedOwnerY=prior.savedOwnerY;report.savedOwnerZ=prior.savedOwnerZ;report.ownerPoseCaptureKind=prior.ownerPoseCaptureKind;
  // Generation, inventory revision and inventory contents must be restored, and the entity
  // high-water mark may only grow.
  Require(root.HasRestoredSave&&root.SaveGeneration==prior.generation&&root.Inventory.Revision==prior.inventoryRevision&&InventoryIdentity(root)==prior.inventory&&!(root.EntityHighWaterMark<prior.highWater),"Committed inventory/generation/allocator was not restored.");
  // Planned cells, costs, anchor and sources are carried forward from report to report.
  report.cells=prior.cells;report.costs=prior.costs;report.materialUnits=prior.materialUnits;report.craftedUnits=prior.craftedUnits;report.anchor=prior.anchor;report.sources=prior.sources;report.receipt=prior.receipt;report.unusedPlanks=prior.unusedPlanks;report.sampledColumns=prior.sampledColumns;var anchor=ReportAnchor(report);
  if(report.natural)ValidateNaturalSources(root,report);
  // place requires a supplies predecessor that has no receipt yet.
  if(report.phase=="place"){Require(prior.phase=="supplies"&&authority.CaptureCheckpoint().Receipts.Count==0,"Placement requires the supplied committed predecessor.");
   if(report.natural){root.Controller.MoveTo(AnchorPosition(anchor)+new Vector3(0,.5f,-14));yield return PreloadNaturalSite(root,anchor);root.Environment.enabled=false;ValidateNaturalPlan(root,report);}else root.Controller.MoveTo(new Vector3(-2.5f,512.5f,-15.5f));
   // A quarter-block nudge makes the current pose differ from the prior saved pose, so the pose
   // recorded after the commit can be told apart from it.
   root.Controller.MoveTo(root.Controller.transform.position+Vector3.right*.25f);var movedPose=root.Controller.transform.position;Require(!movedPose.Equals(priorPose),"Template fixture did not leave the predecessor saved pose.");
   // Commits at the report's anchor with two quarter turns; acceptance must advance the save
   // generation by exactly one.
   Require(root.TryCommitSelectedTemplate(anchor,2,out var preparation,out var commit),root.StatusMessage+"; preparation="+preparation);Require(commit.Status==OfflineTemplateCommitStatus.Accepted&&root.SaveGeneration==prior.generation+1,"Durable placement did not commit exactly once.");
   Require(root.Controller.transform.position.Equals(movedPose),"Template commit moved its owner pose.");RecordOwnerPose(root,report,"template-commit");}
  else{Require(report.phase=="resave"&&prior.phase=="place"||report.phase=="verify"&&prior.phase=="resave","Invalid cold phase order.");report.receipt=prior.receipt;report.revisions=prior.revisions;ValidatePlaced(root,report,backend,authority,revisions);if(report.phase=="resave"){Require(prior.ownerPoseCaptureKind=="template-commit","Resave must first verify the durable template pose.");Require(root.SaveNow(),root.StatusMessage);RecordOwnerPose(root,report,"ordinary-resave");}Require(root.SaveGeneration==prior.generation+(report.phase=="resave"?1UL:0),"Unexpected resave generation.");}
  // Records the revision of every chunk holding a placed cell or a harvested source, so later
  // launches can compare them.
  if(report.phase=="place"){report.receipt=authority.CaptureCheckpoint().Receipts.Single().Id.Value;report.revisions=report.cells.Select(c=>new ChunkCoord(c.x,c.y,c.z)).Concat(report.sources.Select(c=>new ChunkCoord(c.x,c.y,c.z))).Distinct().Select(c=>new Revision{x=c.X,y=c.Y,z=c.Z,revision=revisions.GetRevision(c)}).ToList();ValidatePlaced(root,report,backend,authority,revisions);}
 }
 // Final snapshot of the save state, for the next launch's checks.
 report.generation=root.SaveGeneration;report.highWater=root.EntityHighWaterMark;report.inventoryRevision=root.Inventory.Revision;report.inventory=InventoryIdentity(root);report.success=true;
}
/// <summary>
/// The controller transform's position serves as the saved pose.
/// </summary>
static void RecordOwnerPose(IxdeZaOfflineCompositionRoot root,Report report,string kind){var pose=root.Controller.transform.position;report.savedOwnerX=pose.x;report.savedOwnerY=pose.y;report.savedOwnerZ=pose.z;report.ownerPoseSaved=true;report.ownerPoseCaptureKind=kind;}
/// <summary>
/// Builds the controlled fixture: 125 chunks (x and z from -3 to 1, y from 30 to 34) are cleared
/// and filled with the House's first foundation voxel at world y 509 and below. Each chunk is
/// registered and committed, and then the fixed anchor must plan with 5047 writes and 821 material
/// units.
/// </summary>
static void PrepareControlledSupplies(IxdeZaOfflineCompositionRoot root,Report report){
 var row=BuiltInTemplateCatalog.Rows.Single();var chunkRevisions=Field<ChunkRevisionStore>(root,"_chunkRevisions");var voxel=root.ResolveSceneProbeVoxel(row.Cells.First(c=>c.Foundation).Voxel);
 // For chunk row 31 (y 496 to 511), the test cy*16+i/256<=509 fills the lowest 14 layers; rows 32
 // and above stay empty.
 for(int cx=-3;cx<=1;cx++)for(int cy=30;cy<=34;cy++)for(int cz=-3;cz<=1;cz++){var coord=new ChunkCoord(cx,cy,cz);var chunk=root.Environment.GetChunkUnpopulated(new Vector3(cx*16+8,cy*16+8,cz*16+8));Array.Clear(chunk.voxels,0,chunk.voxels.Length);chunk.voxelsProperties?.Clear();chunk.microVoxels?.Clear();chunk.isPopulated=true;for(int i=0;i<chunk.voxels.Length;i++)if(cy*16+i/256<=509)chunk.voxels[i].Set(voxel,voxel.tintColor);root.Environment.RegisterChunkChanges(chunk);chunkRevisions.CommitAccepted(coord);} 
 // The controller stands at (-2.5,512.5,-15.5), 13 blocks along +X from the anchor center.
 root.Controller.MoveTo(new Vector3(-2.5f,512.5f,-15.5f));Require(VoxelTemplatePlacement.TryPlan(Field<IVoxelTemplateReadView>(root,"_templateReadView"),new VoxelGridLayout(16),row.Resolve(root.Content),Anchor,2,out var plan)==VoxelTemplatePlanStatus.Ready,"Fixture plan must be ready.");Require(plan.Writes.Count==5047&&plan.Materials.Values.Sum()==821,"Unexpected whole House ledger.");
 report.cells=plan.Writes.Select(w=>new Cell{x=w.Address.Chunk.X,y=w.Address.Chunk.Y,z=w.Address.Chunk.Z,index=w.Address.LocalIndex,voxel=w.State.Value.IsEmpty?"":root.Content.GetDeclaration(w.State.Value.Content).Key.Value,yaw=w.State.YawQuarterTurns,rgba=w.State.Rgba}).ToList();
 report.costs=plan.Materials.Select(m=>new Cost{item=root.Content.GetDeclaration(m.Key).Key.Value,quantity=m.Value}).ToList();report.costs.Add(new Cost{item=row.Item.Value,quantity=1});report.materialUnits=plan.Materials.Values.Sum();
 CraftSupplies(root,report);
}
/// <summary>
/// Compact inventory fingerprint: the selected slot, then each slot as key=quantity, or "-" if
/// empty.
/// </summary>
static string InventoryIdentity(IxdeZaOfflineCompositionRoot root){return root.Inventory.SelectedHotbarSlot+":"+string.Join("|",root.Inventory.Slots.Select(s=>s.IsEmpty?"-":root.Content.GetDeclaration(s.Item).Key.Value+"="+s.Quantity));}
/// <summary>
/// Replaces the inventory wholesale with a snapshot one revision ahead, then applies it to the root
/// by reflection.
/// </summary>
static void Seed(IxdeZaOfflineCompositionRoot root,ItemStack[] slots){var snapshot=new InventorySnapshot(root.ActorEntityId,root.Inventory.Revision+1,9,0,slots);Field<InventoryStore>(root,"_inventories").RestoreExact(snapshot);typeof(IxdeZaOfflineCompositionRoot).GetMethod("ApplyInventory",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(root,new object[]{snapshot});}
static void CraftSupplies(IxdeZaOfflineCompositionRoot root,Report report){
 // One plank and one coal are seeded, and the blueprint recipe is crafted; its result must land in
 // slot 0.
 var initial=Enumerable.Repeat(ItemStack.Empty,36).ToArray();initial[0]=new ItemStack(root.Content.Resolve(BuiltInCraftingContent.ForestPlankItemKey),1);initial[1]=new ItemStack(root.Content.Resolve(BuiltInCraftingContent.CoalItemKey),1);Seed(root,initial);
 Require(root.TryCraftRecipe(BuiltInCraftingContent.HouseBlueprintRecipeKey,root.Inventory.Revision),root.StatusMessage);var blueprint=root.Inventory.GetSlot(0);Require(blueprint.Item==root.Content.Resolve(BuiltInTemplateCatalog.HouseItem)&&blueprint.Quantity==1,"Blueprint was not crafted.");
 // Exactly five construction recipes must match: the forest, grassland-dirt and stone variants.
 var recipes=BuiltInCraftingContent.CreateRecipes().Where(r=>BuiltInCraftingContent.HouseConstructionRecipeKeys.Contains(r.Key)&&(r.Key.Value.EndsWith("/forest")||r.Key.Value.EndsWith("/grassland_dirt")||r.Key.Value.EndsWith("/stone"))).ToArray();
 Require(recipes.Length==5,"Missing construction supply recipes.");var expected=new Dictionary<ContentHandle,int>();
 // The seeded amount of each ingredient equals the planned units of every recipe that uses it.
 foreach(var recipe in recipes)expected[root.Content.Resolve(recipe.Ingredients.Single().ItemKey)]=expected.GetValueOrDefault(root.Content.Resolve(recipe.Ingredients.Single().ItemKey))+report.costs.Single(c=>c.item==recipe.ResultItemKey.Value).quantity;
 // Stacks of 64 fill the slots after the blueprint; for example, 150 units become 64, 64 and 22.
 // More than 35 stacks would overrun the 36-slot array.
 initial=Enumerable.Repeat(ItemStack.Empty,36).ToArray();initial[0]=blueprint;int f=1;foreach(var p in expected)for(int remaining=p.Value;remaining>0;remaining-=64)initial[f++]=new ItemStack(p.Key,(ushort)Math.Min(remaining,64));Seed(root,initial);
 // Each craft is followed by a replay with the stale revision, which must fail.
 foreach(var recipe in recipes)for(int i=0;i<report.costs.Single(c=>c.item==recipe.ResultItemKey.Value).quantity;i++){uint revision=root.Inventory.Revision;Require(root.TryCraftRecipe(recipe.Key,revision),root.StatusMessage);Require(!root.TryCraftRecipe(recipe.Key,revision),"Stale craft replay duplicated material.");report.craftedUnits++;}
 // The blueprint must remain untouched in slot 0.
 Require(report.craftedUnits==report.materialUnits&&root.Inventory.GetSlot(0)==blueprint,"Construction supply ledger mismatch.");
 foreach(var cost in report.costs)Require(root.Inventory.Slots.Where(s=>s.Item==root.Content.Resolve(ContentKey.Parse(cost.item))).Sum(s=>s.Quantity)==cost.quantity,"Incorrect crafted supply: "+cost.item);
 // Only the materials and the blueprint may remain.
 Require(root.Inventory.Slots.Sum(s=>s.Quantity)==report.materialUnits+1,"Unexpected inventory residue.");
}
/// <summary>
/// Checks a placed House after a commit or a reload: the inventory remainder, the receipt's
/// identity and costs, every recorded chunk revision, each cell's content, rotation and color, and,
/// for natural runs, the harvested sources.
/// </summary>
static void ValidatePlaced(IxdeZaOfflineCompositionRoot root,Report report,VoxelPlay4Backend backend,VoxelTemplateAuthority authority,ChunkRevisionStore revisions){
 // Natural runs keep the pickaxe and the surplus planks; controlled runs must end with an empty
 // inventory.
 if(report.natural)Require(root.Inventory.Slots.Sum(s=>s.Quantity)==1+report.unusedPlanks&&NaturalQuantity(root,BuiltInCraftingContent.PickaxeItemKey)==1&&NaturalQuantity(root,BuiltInCraftingContent.ForestPlankItemKey)==report.unusedPlanks,"Natural House material/tool remainder mismatch.");else Require(root.Inventory.Slots.All(s=>s.IsEmpty),"House did not debit all supplied materials.");
 // The single receipt must be sequence 1 for this actor, at the report's anchor with two quarter
 // turns, and its costs must match every report row.
 var receipt=authority.CaptureCheckpoint().Receipts.Single();Require(receipt.Id.Value==report.receipt&&receipt.Actor==root.ActorEntityId&&receipt.Sequence==1&&receipt.Profile==BuiltInTemplateCatalog.HouseTemplate&&receipt.Item==BuiltInTemplateCatalog.HouseItem&&receipt.Anchor==ReportAnchor(report)&&receipt.QuarterTurns==2&&!receipt.Creative&&authority.LastAcceptedSequence(root.ActorEntityId)==1,"Placement identity/sequence changed.");Require(receipt.Costs.Count==report.costs.Count&&report.costs.All(c=>{return receipt.Costs.TryGetValue(ContentKey.Parse(c.item),out int q)&&q==c.quantity;}),"Stable debit receipt mismatch.");
 foreach(var expected in report.revisions)Require(revisions.GetRevision(new ChunkCoord(expected.x,expected.y,expected.z))==expected.revision,"Committed chunk revision changed across process.");
 // Cell appearance is read from the native chunk fetched through GetChunkUnpopulated at the
 // chunk's center.
 report.checkedCells=0;foreach(var expected in report.cells){var address=new VoxelAddress(new ChunkCoord(expected.x,expected.y,expected.z),expected.index);var cell=default(VoxelValue);Require(backend.TryRead(address,out cell),"Missing committed native cell "+address);Require((cell.IsEmpty?"":root.Content.GetDeclaration(cell.Content).Key.Value)==expected.voxel,"Native content mismatch "+address);if(!cell.IsEmpty){var voxel=root.Environment.GetChunkUnpopulated(new Vector3(expected.x*16+8,expected.y*16+8,expected.z*16+8)).voxels[expected.index];Require(voxel.GetTextureRotation()==expected.yaw&&voxel.color.Equals(new Color32((byte)(expected.rgba>>24),(byte)(expected.rgba>>16),(byte)(expected.rgba>>8),(byte)expected.rgba)),"Native yaw/RGBA mismatch "+address);}report.checkedCells++;}
 // A natural run expects 4226 writes plus materialUnits; with the controlled 821 units that gives
 // the fixed 5047.
 Require(report.checkedCells==(report.natural?4226+report.materialUnits:5047),"Only a subset of the House was checked.");if(report.natural)ValidateNaturalSources(root,report);
}
/// <summary>
/// Arg returns the text after the first argument with that prefix, or null if none matches. Field
/// reads a private instance field by reflection. Require throws InvalidOperationException, which
/// Start records as the failure.
/// </summary>
static string Arg(string key){return Environment.GetCommandLineArgs().FirstOrDefault(s=>s.StartsWith(key,StringComparison.Ordinal))?.Substring(key.Length);}static T Field<T>(object owner,string name){return (T)owner.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(owner);}static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
}}
