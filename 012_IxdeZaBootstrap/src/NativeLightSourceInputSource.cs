/*
 * Takes a snapshot of the light sources on up to 256 Voxel Play chunks and later proves that none
 * of them has changed. Capture checks the engine's field layout by reflection, reserves storage
 * from the budget, and records each chunk's pool slot, cache row, voxel buffer and light list.
 * Build then copies every distinct backing array and reads each distinct light once.
 * RequireCurrent and Scan repeat every check under the same deadline and throw on the first
 * difference. The object must be retired, or have failed capture, before Dispose releases the
 * reservation, and it must stay on the thread that created it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using VoxelPlay;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using IxdeZa.Integrations.VoxelPlay4;
namespace IxdeZa.Bootstrap
{
internal sealed class NativeLightSourceInputSource:IDisposable{
 /// <summary>
 /// Thread is fixed when the object is constructed. Context, RetireSource and Dispose all reject
 /// calls from any other managed thread.
 /// </summary>
 internal VoxelPlayEnvironment Environment;internal WorldDefinition World;internal NativeStorageBudget Budget;internal NativeDeadline Deadline;internal long End;internal object Identity;internal readonly int Thread=System.Threading.Thread.CurrentThread.ManagedThreadId;internal NativeStorageBudget.GrowingReservation Payment;
 /// <summary>
 /// These arrays run in parallel, one entry per captured member chunk. Index i in Positions,
 /// Buffers, Indices and Rows describes Members[i].
 /// </summary>
 internal VoxelChunk[] Members;internal Vector3d[] Positions;internal Voxel[][] Buffers;internal int[] Indices;internal VoxelChunk[] Pool;internal Dictionary<long,CachedChunk> Cache;internal CachedChunk[] Rows;
 internal FieldInfo PoolFI,CacheFI;
 /// <summary>
 /// MemberListOrdinals maps each member to a slot in UniqueLists, or holds -1 when the chunk had no
 /// list. ListBackingOrdinals maps each unique list to a slot in Backings, so lists and arrays are
 /// each stored once even when they are shared.
 /// </summary>
 internal List<LightSource>[] Roots;internal List<LightSource>[] UniqueLists;internal int[] MemberListOrdinals;internal LightSource[][] Backings;internal LightSource[][] BackingSnapshots;internal int[] ListBackingOrdinals;
 internal int[] Counts;internal int[] Versions;
 internal LightSource[] Sources;internal NativeLightSourceValue[] Values;internal FieldInfo ItemsFI,SizeFI,VersionFI;internal FieldInfo LastDistanceFI,ComputedDistanceFI;internal NativeLightSourceReceipt Receipt,OriginalReceipt;
 internal bool Retired,Closed;internal NativeWorkerRetirementProof Proof;internal int Loans;
 internal const long Metadata=50112L;
 internal FieldInfo LoadIndexFI;
 /// <summary>
 /// Gives a size quote of a 32-byte header plus stride*n rounded up to a multiple of 8. Because +
 /// binds tighter than &amp;, the sum is masked after adding 7. For example, stride 4 and n 3 give
 /// 12, which rounds to 16, so the quote is 48. A checked overflow throws.
 /// </summary>
 internal static long A(int stride,int n){return checked(32+((long)stride*n+7&(-8L)));}
 internal static void Need(bool value){if(!value)throw new InvalidOperationException("LightSource physical input identity/value changed.");}
 internal void Ceiling(){if(Stopwatch.GetTimestamp()>=End)throw new TimeoutException("LightSource original deadline elapsed during bounded scan.");}
 /// <summary>
 /// Accepts only a non-static field declared directly on owner, with exactly the expected type and
 /// a runtime FieldInfo. An inherited field or a type mismatch throws NotSupportedException.
 /// </summary>
 internal static FieldInfo Field(Type owner,string name,Type expected){FieldInfo f=owner.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(f==null||f.IsStatic||f.DeclaringType!=owner||f.FieldType!=expected||f.Name!=name||f.GetType().FullName!="System.Reflection.RuntimeFieldInfo")throw new NotSupportedException("LightSource closed native field unsupported.");return f;}
 /// <summary>
 /// The declared instance fields of the four wrapper types must add up to 92. Each type adds 16
 /// plus 8 per field to donor, so 32 + 4*16 + 8*92 gives the required 832. Value-type fields may
 /// only be int, long or bool.
 /// </summary>
 internal static void Qualify(){int count=0;long donor=32;foreach(Type q in new Type[]{typeof(NativeLightSourceInputSource),typeof(NativeLightSourceReceipt),typeof(NativeLightSourcePassive),typeof(NativeLightSourceWork)}){FieldInfo[] fields=q.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);try{count+=fields.Length;donor+=16+8L*fields.Length;foreach(FieldInfo donated in fields)if(donated.GetType().FullName!="System.Reflection.RuntimeFieldInfo"||donated.Name.Length>64||donated.FieldType.IsPointer||(donated.FieldType.IsValueType&&donated.FieldType!=typeof(int)&&donated.FieldType!=typeof(long)&&donated.FieldType!=typeof(bool)))throw new NotSupportedException("LightSource source wrapper layout changed.");}finally{Array.Clear(fields,0,fields.Length);}}if(count!=92||donor!=832)throw new NotSupportedException("LightSource exact metadata quote changed.");
  Shape(typeof(LightSource),new[]{"gameObject","voxelIndex","hitInfo","itemDefinition","lightIntensity","lightColor"},new[]{typeof(GameObject),typeof(int),typeof(VoxelHitInfo),typeof(ItemDefinition),typeof(byte),typeof(Color)});
  Shape(typeof(VoxelHitInfo),new[]{"point","lastSqrDistance","computedDistance","sqrDistance","voxelIndex","chunk","voxelCenter","normal","voxel","collider","placeholder","item","debris","debrisCellLocal","debrisCellIndex"},new[]{typeof(Vector3d),typeof(float),typeof(float),typeof(float),typeof(int),typeof(VoxelChunk),typeof(Vector3d),typeof(Vector3),typeof(Voxel),typeof(Collider),typeof(VoxelPlaceholder),typeof(Item),typeof(VoxelCollapseDebris),typeof(Vector3),typeof(int)});
  Shape(typeof(Voxel),new[]{"typeIndex","opaque","light","torchLight","red","green","blue","_flags"},new[]{typeof(ushort),typeof(byte),typeof(byte),typeof(byte),typeof(byte),typeof(byte),typeof(byte),typeof(byte)});
  Shape(typeof(NativeLightSourceValue),new[]{"GameObject","Index","Hit","Item","Intensity","Color","State"},new[]{typeof(GameObject),typeof(int),typeof(VoxelHitInfo),typeof(ItemDefinition),typeof(byte),typeof(Color),typeof(int)});
  Field(typeof(List<LightSource>),"_items",typeof(LightSource[]));Field(typeof(List<LightSource>),"_size",typeof(int));Field(typeof(List<LightSource>),"_version",typeof(int));
  Field(typeof(VoxelPlayEnvironment),"chunksPool",typeof(VoxelChunk[]));Field(typeof(VoxelPlayEnvironment),"cachedChunks",typeof(Dictionary<long,CachedChunk>));Field(typeof(VoxelPlayEnvironment),"chunksPoolLoadIndex",typeof(int));if(UnsafeUtility.SizeOf<Voxel>()!=10||UnsafeUtility.SizeOf<Vector3d>()!=24||UnsafeUtility.SizeOf<VoxelHitInfo>()<=0||UnsafeUtility.SizeOf<NativeLightSourceValue>()<=0)throw new NotSupportedException("LightSource typed value stride unsupported.");}
 /// <summary>
 /// The declared field count must match exactly, so an added or removed field fails here even when
 /// every named field still checks out.
 /// </summary>
 private static void Shape(Type type,string[] names,Type[] types){FieldInfo[] f=type.GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);try{if(f.Length!=names.Length)throw new NotSupportedException("LightSource complete record field count changed.");for(int i=0;i<names.Length;i++)Field(type,names[i],types[i]);}finally{Array.Clear(f,0,f.Length);}}
 /// <summary>
 /// Builds the cache key from a chunk centre. Each coordinate must be exactly floor(p/16)*16+8, and
 /// x, y and z must fit in 24, 16 and 24 bits, which are packed into bits 40-63, 24-39 and 0-23.
 /// For example, x = -8 gives px = -1, which is stored as 8388607.
 /// </summary>
 private static long Hash(Vector3d p){double px=Math.Floor(p.x/16),py=Math.Floor(p.y/16),pz=Math.Floor(p.z/16);Need(!double.IsNaN(px)&&!double.IsNaN(py)&&!double.IsNaN(pz)&&px>=-8388608&&px<=8388607&&py>=-32768&&py<=32767&&pz>=-8388608&&pz<=8388607&&p.x==px*16+8&&p.y==py*16+8&&p.z==pz*16+8);return (((long)(int)px+8388608)&16777215)<<40|(((long)(int)py+32768)&65535)<<24|(((long)(int)pz+8388608)&16777215);}
 /// <summary>
 /// These compare raw bit patterns, so NaN matches an identical NaN, while +0 and -0 count as
 /// different.
 /// </summary>
 private static bool D(double a,double b){return BitConverter.DoubleToInt64Bits(a)==BitConverter.DoubleToInt64Bits(b);}private static bool F(float a,float b){return BitConverter.SingleToInt32Bits(a)==BitConverter.SingleToInt32Bits(b);}private static bool V(Vector3 a,Vector3 b){return F(a.x,b.x)&&F(a.y,b.y)&&F(a.z,b.z);}private static bool V(Vector3d a,Vector3d b){return D(a.x,b.x)&&D(a.y,b.y)&&D(a.z,b.z);}
 private void Context(NativeLightSourceWork work)
 {
  // Checks the budget's ownership and the deadline before any reflective reads.
  Need(!Closed&&!Retired&&Thread==System.Threading.Thread.CurrentThread.ManagedThreadId&&Environment!=null&&Environment.initialized&&World!=null&&Environment.world==World);Payment.RequireTransferOwner(Budget);Ceiling();
  // Pool and Cache are compared by reference, so any replacement of the engine's pool array or
  // cache dictionary fails, even one with equal contents.
  Need(PoolFI.GetValue(Environment)==Pool&&CacheFI.GetValue(Environment)==Cache&&Cache!=null&&Cache.Comparer==EqualityComparer<long>.Default);
  // The load index is read boxed, the box is passed to work.Keep, and then it is unboxed. It
  // bounds which pool slots count as loaded.
  object d=LoadIndexFI.GetValue(Environment);work.Keep(d);int load=(int)d;Need(load>=0&&load<=Pool.Length);
  // Each member must still sit in its recorded slot below the load index, with the same position
  // bits and voxel array. Its cache row must be the same object and must still point back to it.
  for(int i=0;i<Members.Length;i++){Ceiling();VoxelChunk c=Members[i];int index=Indices[i];CachedChunk cached;Need(c!=null&&index>=0&&index<load&&Pool[index]==c&&c.poolIndex==index&&V(c.position,Positions[i])&&c.voxels==Buffers[i]&&Cache.TryGetValue(Hash(Positions[i]),out cached)&&cached==Rows[i]&&cached!=null&&cached.chunk==c);}
 }
 internal static NativeLightSourceInputSource Capture(VoxelPlayEnvironment env,VoxelChunk[] members,NativeStorageBudget budget,NativeDeadline deadline)
 {
  // Rejects an empty member array or one with more than 256 entries before anything is reserved.
  if(env==null||!env.initialized||env.world==null||members==null||members.Length<1||members.Length>256||budget==null||deadline==null)throw new ArgumentException("LightSource input requires genuine bounded native members.");
  // The reservation belongs to rejectedPayment until it is handed to result. It is set to null
  // right after the handoff, so the catch disposes either the reservation or the result, never
  // both.
  NativeStorageBudget.GrowingReservation rejectedPayment=budget.ReserveGrowing(Metadata);NativeLightSourceInputSource result=null;
  try{Qualify();result=new NativeLightSourceInputSource{Environment=env,World=env.world,Budget=budget,Deadline=deadline,Identity=new object(),Payment=rejectedPayment};rejectedPayment=null;result.PoolFI=Field(typeof(VoxelPlayEnvironment),"chunksPool",typeof(VoxelChunk[]));result.CacheFI=Field(typeof(VoxelPlayEnvironment),"cachedChunks",typeof(Dictionary<long,CachedChunk>));result.LoadIndexFI=Field(typeof(VoxelPlayEnvironment),"chunksPoolLoadIndex",typeof(int));result.ItemsFI=Field(typeof(List<LightSource>),"_items",typeof(LightSource[]));result.SizeFI=Field(typeof(List<LightSource>),"_size",typeof(int));result.VersionFI=Field(typeof(List<LightSource>),"_version",typeof(int));result.LastDistanceFI=Field(typeof(VoxelHitInfo),"lastSqrDistance",typeof(float));result.ComputedDistanceFI=Field(typeof(VoxelHitInfo),"computedDistance",typeof(float));result.End=deadline.CaptureSharedExpiry(Stopwatch.GetTimestamp,Stopwatch.Frequency);
   Need(env!=null&&env.initialized&&env.world==result.World);
   // Charges the member-indexed arrays before allocating them. For n = 2 the quote is 4*48 + 80 +
   // 4*40 + 3*48 = 576. Members is cloned, so later edits to the caller's array do not affect the
   // snapshot.
   int n=members.Length;result.Payment.Add(checked(4L*A(8,n)+A(24,n)+4L*A(4,n)+3L*A(8,n)));result.Members=(VoxelChunk[])members.Clone();result.Positions=new Vector3d[n];result.Buffers=new Voxel[n][];result.Indices=new int[n];result.Rows=new CachedChunk[n];result.Roots=new List<LightSource>[n];result.MemberListOrdinals=new int[n];List<LightSource>[] lists=new List<LightSource>[n];LightSource[][] backing=new LightSource[n][];int[] counts=new int[n];int[] versions=new int[n];int unique=0;result.Pool=(VoxelChunk[])result.PoolFI.GetValue(env);result.Cache=(Dictionary<long,CachedChunk>)result.CacheFI.GetValue(env);Need(result.Pool!=null&&result.Cache!=null&&result.Cache.Comparer==EqualityComparer<long>.Default);
   NativeLightSourceWork work=NativeLightSourceWork.Create(budget,1,n,0);try{
    work.Begin();object loadObject=result.LoadIndexFI.GetValue(env);work.Keep(loadObject);int load=(int)loadObject;Need(load>=0&&load<=result.Pool.Length);
    for(int i=0;i<n;i++){
     // The nested loop rejects a chunk listed twice, at O(n²) cost, which is bounded by the
     // 256-member limit.
     result.Ceiling();VoxelChunk c=result.Members[i];Need(c!=null);for(int pi=0;pi<i;pi++)Need(c!=result.Members[pi]);
     // The pool slot and the cache row must both lead back to this chunk before anything is
     // recorded about it.
     int index=c.poolIndex;CachedChunk cached=null;Need(index>=0&&index<load&&result.Pool[index]==c&&result.Cache.TryGetValue(Hash(c.position),out cached)&&cached!=null&&cached.chunk==c);
     result.Indices[i]=index;result.Positions[i]=c.position;result.Buffers[i]=c.voxels;result.Rows[i]=cached;
     // A voxel buffer must have exactly 4096 entries. A null light list is allowed and is marked
     // with ordinal -1.
     Need(c.voxels!=null&&c.voxels.Length==4096);List<LightSource> list=result.Roots[i]=c.lightSources;result.MemberListOrdinals[i]=-1;
     if(list!=null){
      // Only the exact List<LightSource> type is accepted, not a subclass. A list shared by
      // several chunks is found by reference and recorded once.
      Need(list.GetType()==typeof(List<LightSource>));int owner=-1;for(int pi=0;pi<unique;pi++)if(lists[pi]==list)owner=pi;
      // The backing array, size and version are read through reflection only the first time a list
      // is seen.
      if(owner<0){owner=unique++;lists[owner]=list;backing[owner]=(LightSource[])result.ItemsFI.GetValue(list);Need(backing[owner]!=null);object sizeObject=result.SizeFI.GetValue(list);work.Keep(sizeObject);object versionObject=result.VersionFI.GetValue(list);work.Keep(versionObject);counts[owner]=(int)sizeObject;versions[owner]=(int)versionObject;Need(counts[owner]>=0&&counts[owner]<=backing[owner].Length);}
      result.MemberListOrdinals[i]=owner;}
    }
   }catch{ReleaseWork(work);throw;}ReleaseWork(work);
   // The final RequireCurrent rescans everything just captured, so a change during capture makes
   // Capture fail.
   result.Build(lists,backing,counts,versions,unique);result.Payment.Add(checked(2L*A(8,result.Backings.Length)));result.Receipt=result.OriginalReceipt=new NativeLightSourceReceipt(result);result.RequireCurrent(env);return result;
  }catch(Exception exception){if(result!=null)result.Retired=true;IDisposable cleanup=result??(IDisposable)rejectedPayment;NativeModelCaptureCleanupFailure closed=exception as NativeModelCaptureCleanupFailure;if(closed!=null)cleanup=new NativeModelCaptureCleanup(closed.CleanupOwner,cleanup);try{if(cleanup!=null)cleanup.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(cleanup);}throw;}
 }
 private void Build(List<LightSource>[] lists,LightSource[][] backing,int[] counts,int[] versions,int u){
  // A backing array shared by two lists gets a single ordinal, found by a reference search over
  // the arrays collected so far.
  Payment.Add(checked(2L*A(8,u)+3L*A(4,u)));UniqueLists=new List<LightSource>[u];ListBackingOrdinals=new int[u];Counts=new int[u];Versions=new int[u];LightSource[][] uniqueBacking=new LightSource[u][];int db=0;for(int i=0;i<u;i++){Ceiling();UniqueLists[i]=lists[i];Counts[i]=counts[i];Versions[i]=versions[i];int owner=-1;for(int pi=0;pi<db;pi++)if(uniqueBacking[pi]==backing[i])owner=pi;if(owner<0){owner=db++;uniqueBacking[owner]=backing[i];}ListBackingOrdinals[i]=owner;}
  // Charges for the full length of every distinct backing array plus an active array sized for
  // their combined length. The whole array is counted, not just the list's count, because every
  // slot is copied.
  long quote=checked(2L*A(8,db));int total=0;for(int i=0;i<db;i++){Ceiling();total=checked(total+uniqueBacking[i].Length);quote=checked(quote+A(8,uniqueBacking[i].Length));}Payment.Add(checked(quote+A(8,total)));Backings=new LightSource[db][];BackingSnapshots=new LightSource[db][];
  // Whole arrays are cloned, including slots past the list size. Distinct non-null lights are
  // gathered in first-seen order. The ceiling is checked every 256 steps, when the index & 255 is
  // 0.
  LightSource[] active=new LightSource[total];int activeCount=0;for(int i=0;i<db;i++){Ceiling();Backings[i]=uniqueBacking[i];BackingSnapshots[i]=(LightSource[])Backings[i].Clone();for(int slot=0;slot<BackingSnapshots[i].Length;slot++){if((slot&255)==0)Ceiling();LightSource light=BackingSnapshots[i][slot];if(light!=null){Need(light.GetType()==typeof(LightSource));bool exists=false;for(int existing=0;existing<activeCount;existing++){if((existing&255)==0)Ceiling();if(active[existing]==light)exists=true;}if(!exists)active[activeCount++]=light;}}}
  // Values are read once here and become the reference that Scan compares against.
  int valueStride=UnsafeUtility.SizeOf<NativeLightSourceValue>();Payment.Add(checked(A(8,activeCount)+A(valueStride,activeCount)));Sources=new LightSource[activeCount];Values=new NativeLightSourceValue[activeCount];for(int i=0;i<activeCount;i++){Ceiling();Sources[i]=active[i];Values[i]=NativeLightSourceValue.Read(Sources[i]);}
 }
 /// <summary>
 /// Every field is compared, with floats and vectors compared bitwise and voxels compared through
 /// RawSame. lastSqrDistance and computedDistance are read through FieldInfo on boxed copies of
 /// each hit, and every box is passed to work.Keep.
 /// </summary>
 private void Record(NativeLightSourceValue a,NativeLightSourceValue b,NativeLightSourceWork work){Need(a.State==b.State&&a.GameObject==b.GameObject&&a.Index==b.Index&&a.Item==b.Item&&a.Intensity==b.Intensity&&F(a.Color.r,b.Color.r)&&F(a.Color.g,b.Color.g)&&F(a.Color.b,b.Color.b)&&F(a.Color.a,b.Color.a));VoxelHitInfo ah=a.Hit,bh=b.Hit;Need(V(ah.point,bh.point)&&F(ah.sqrDistance,bh.sqrDistance)&&ah.voxelIndex==bh.voxelIndex&&ah.chunk==bh.chunk&&V(ah.voxelCenter,bh.voxelCenter)&&V(ah.normal,bh.normal)&&NativeCurrentChunkLayout.RawSame(ah.voxel,bh.voxel)&&ah.collider==bh.collider&&ah.placeholder==bh.placeholder&&ah.item==bh.item&&ah.debris==bh.debris&&V(ah.debrisCellLocal,bh.debrisCellLocal)&&ah.debrisCellIndex==bh.debrisCellIndex);object a0=ah,b0=bh;work.Keep(a0);work.Keep(b0);object ad=LastDistanceFI.GetValue(a0),bd=LastDistanceFI.GetValue(b0);work.Keep(ad);work.Keep(bd);object ac=ComputedDistanceFI.GetValue(a0),bc=ComputedDistanceFI.GetValue(b0);work.Keep(ac);work.Keep(bc);Need(F((float)ad,(float)bd)&&F((float)ac,(float)bc));}
 internal void Scan(NativeLightSourceReceipt receipt,NativeLightSourceWork work)
 {
  receipt.Require(this);Context(work);
  // A member's light list must be the same reference as before, or still null when its ordinal is
  // -1.
  for(int i=0;i<Members.Length;i++){Ceiling();int ord=MemberListOrdinals[i];Need(Members[i].lightSources==Roots[i]&&(ord==-1?Roots[i]==null:(ord>=0&&ord<UniqueLists.Length&&Roots[i]==UniqueLists[ord])));}
  // List size and version must match their captured values, so any Add, Remove or other mutation
  // that bumps the version is detected even when the contents end up equal.
  for(int i=0;i<UniqueLists.Length;i++){Ceiling();List<LightSource> list=UniqueLists[i];int ord=ListBackingOrdinals[i];Need(list!=null&&list.GetType()==typeof(List<LightSource>)&&ord>=0&&ord<Backings.Length&&ItemsFI.GetValue(list)==Backings[ord]);object sizeObject=SizeFI.GetValue(list);work.Keep(sizeObject);object versionObject=VersionFI.GetValue(list);work.Keep(versionObject);Need((int)sizeObject==Counts[i]&&(int)versionObject==Versions[i]&&Counts[i]>=0&&Counts[i]<=Backings[ord].Length);}
  // Every slot must match its snapshot by reference. Replaying first-seen order must reproduce
  // Sources. For example, [L1, L2, L1] gives active 0→1→2, and the repeated L1 passes because its
  // index 0 is at most active. A light appearing twice in Sources fails found == -1.
  int active=0;for(int i=0;i<Backings.Length;i++){Ceiling();Need(Backings[i]!=null&&BackingSnapshots[i]!=null&&Backings[i].Length==BackingSnapshots[i].Length);for(int j=0;j<Backings[i].Length;j++){if((j&255)==0)Ceiling();LightSource light=Backings[i][j];Need(light==BackingSnapshots[i][j]);if(light!=null){int found=-1;for(int s=0;s<Sources.Length;s++){if((s&255)==0)Ceiling();if(Sources[s]==light){Need(found==-1);found=s;}}Need(found>=0&&found<=active);if(found==active)active++;}}}Need(active==Sources.Length&&Values.Length==Sources.Length);
  // Each light is read again and compared field by field with its captured value.
  for(int i=0;i<Sources.Length;i++){Ceiling();Need(Sources[i]!=null&&Sources[i].GetType()==typeof(LightSource));Record(Values[i],NativeLightSourceValue.Read(Sources[i]),work);}Ceiling();
 }
 private static void ReleaseWork(NativeLightSourceWork work){try{work.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(work);}}
 /// <summary>
 /// The check runs against OriginalReceipt. The work object is sized by the unique list count and
 /// the source count.
 /// </summary>
 internal void RequireCurrent(VoxelPlayEnvironment environment){NativeLightSourceReceipt r=OriginalReceipt;Need(r!=null&&environment==r.Environment);NativeLightSourceWork work=NativeLightSourceWork.Create(r.Budget,1,r.UniqueLists.Length,r.Sources.Length);try{work.Begin();Scan(r,work);}catch{ReleaseWork(work);throw;}ReleaseWork(work);}
 internal NativeLightSourcePassive PreparePassiveCurrent(int credits)
 {
  // Verifies the current state before reserving 384 bytes for the passive object, and follows the
  // same ownership handoff and cleanup pattern as Capture.
  if(credits!=6)throw new ArgumentOutOfRangeException("credits","LightSource closed physical profile requires six attempts.");RequireCurrent(Environment);NativeStorageBudget.GrowingReservation rejectedPayment=OriginalReceipt.Budget.ReserveGrowing(384L);NativeLightSourcePassive result=null;
  try{result=new NativeLightSourcePassive(this,OriginalReceipt,rejectedPayment);rejectedPayment=null;result.Prepare(credits);return result;}catch(Exception exception){IDisposable cleanup=result??(IDisposable)rejectedPayment;NativeModelCaptureCleanupFailure closed=exception as NativeModelCaptureCleanupFailure;if(closed!=null)cleanup=new NativeModelCaptureCleanup(closed.CleanupOwner,cleanup);try{if(cleanup!=null)cleanup.Dispose();}catch{throw new NativeModelCaptureCleanupFailure(cleanup);}throw;}
 }
 internal object ExportMemberLightSourceInputs()
 {
  RequireCurrent(Environment);throw new InvalidOperationException("INCOMPLETE LightSource Unity/item/support ownership is not portable; no image published.");
 }
 internal void RetireSource(NativeWorkerRetirementProof proof)
 {
  // Retiring requires no outstanding loans and must happen on the owning thread.
  Need(Thread==System.Threading.Thread.CurrentThread.ManagedThreadId&&Loans==0&&proof!=null);
  // A repeat call succeeds only with the same proof. Otherwise, after the proof's RequireRetired
  // runs, the receipt must report a null environment and world before the source counts as
  // retired.
  if(Retired){Need(Proof==proof);return;}Need(OriginalReceipt!=null);proof.RequireRetired(OriginalReceipt.Environment);Need(OriginalReceipt.Environment==null&&OriginalReceipt.World==null);Proof=proof;Retired=true;
 }
 /// <summary>
 /// A source that is neither closed nor retired throws here. A second call returns early. When a
 /// receipt exists its payment replaces the source's own before disposal, and references are
 /// cleared before Closed is set.
 /// </summary>
 public void Dispose(){Need(Thread==System.Threading.Thread.CurrentThread.ManagedThreadId&&Loans==0&&(Closed||Retired));if(Closed)return;if(OriginalReceipt!=null)Payment=OriginalReceipt.Payment;Environment=null;World=null;Deadline=null;Identity=null;Members=Pool=null;Positions=null;Buffers=null;Indices=null;Cache=null;Rows=null;Roots=UniqueLists=null;MemberListOrdinals=ListBackingOrdinals=Counts=Versions=null;Backings=BackingSnapshots=null;Sources=null;Values=null;PoolFI=CacheFI=LoadIndexFI=ItemsFI=SizeFI=VersionFI=LastDistanceFI=ComputedDistanceFI=null;Receipt=OriginalReceipt=null;if(Payment!=null)Payment.Dispose();Payment=null;Budget=null;Proof=null;Closed=true;}
}
}
