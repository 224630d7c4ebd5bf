/*
 * Holds the mutable capture of a ready-write source and a proof that a planned write graph matches
 * a write envelope. NativeReadyGraphProof walks the planned READY queue entry by entry. It checks
 * order, map lookup outcome, list counts and, for the final entry, every raw write row and its
 * resolved key. Each check goes through NativeReadyWriteEnvelope.Need with its own message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using VoxelPlay;
namespace IxdeZa.Bootstrap{
/// <summary>
/// Clear drops every reference and disposes QualReceipt before SourceReceipt, nulling each so a
/// second Clear disposes nothing twice. The int counters and SelectedHash keep their values.
/// </summary>
internal sealed class NativeReadyWriteSource{internal VoxelPlayEnvironment Environment;internal Queue<long> Ready;internal object Creation;internal IDictionary Map;internal object SelectedList;internal Array SelectedItems;internal long[] ReadyBacking;internal Dictionary<long,CachedChunk> Cache;internal VoxelChunk[] Pool;internal byte[] Lookup;internal FieldInfo[] Fields;internal NativeDeferredWriteRow[] EarlyRows;internal NativeReadyWriteEnvelope Envelope;internal IDisposable SourceReceipt,QualReceipt;internal long SelectedHash;internal int ReadyHead,ReadyTail,ReadySize,ReadyVersion,ListCount,ListVersion,LookupVersion,DefinitionVersion,Stage;internal void Clear(){Environment=null;Ready=null;Creation=null;Map=null;SelectedList=null;SelectedItems=null;ReadyBacking=null;Cache=null;Pool=null;Lookup=null;Fields=null;EarlyRows=null;Envelope=null;if(QualReceipt!=null){QualReceipt.Dispose();QualReceipt=null;}if(SourceReceipt!=null){SourceReceipt.Dispose();SourceReceipt=null;}}}
/// <summary>
/// READY is read as a ring: entry i sits in slot (Head+i) % length, so Head 5 with 8 slots puts i=4
/// at slot 1. Every map slot is scanned for each entry, which costs H × map.Count clock checks. At
/// most one live slot (Hash &gt;= 0) may match. Outcome 0 must line up exactly with no match. Only
/// entry H-1 is compared row by row against e.Rows, with both key indices bounds-checked before the
/// key tables are compared.
/// </summary>
internal static class NativeReadyGraphProof{internal static void Require(NativeReadyWriteEnvelope e,NativeDeferredGraph graph,NativeTreeModelImage clock){NativeReadyWriteEnvelope.Need(graph!=null&&!graph.Vegetation&&graph.Roots.Length==7,"missing write graph correlation");NativeReadyWriteEnvelope.Need(graph.Nodes[graph.Roots[1]].Count==0,"planned creation queue nonempty");NativeDeferredNode ready=graph.Nodes[graph.Roots[3]],map=graph.Nodes[graph.Roots[0]];NativeDeferredSlot[] slots=graph.Nodes[ready.A].Slots;NativeReadyWriteEnvelope.Need(ready.Count>=e.Header.H&&slots!=null,"planned READY prefix missing");for(int i=0;i<e.Header.H;i++){clock.Check(false);NativeReadySkip row=e.Skip[i];long hash=slots[(ready.Head+i)%slots.Length].Key;NativeReadyWriteEnvelope.Need(hash==row.Hash,"planned READY order changed");int found=-1;for(int s=0;s<map.Count;s++){clock.Check(false);NativeDeferredSlot m=graph.Nodes[map.A].Slots[s];if(m.Hash>=0&&m.Key==hash){NativeReadyWriteEnvelope.Need(found==-1,"duplicate planned map key");found=m.Alias;}}NativeReadyWriteEnvelope.Need((found<0)==(row.Outcome==0),"planned map-found branch changed");if(found>=0){NativeDeferredNode list=graph.Nodes[found];NativeReadyWriteEnvelope.Need(list.Count==row.ListCount,"planned list count changed");if(i+1==e.Header.H){NativeDeferredWriteRow[] writes=graph.Nodes[list.A].Writes;NativeReadyWriteEnvelope.Need(hash==e.Header.SelectedHash&&writes!=null&&list.Count==e.Header.L,"planned selected list changed");for(int j=0;j<list.Count;j++){clock.Check(false);NativeDeferredWriteRow a=writes[j],b=e.Rows[j];NativeReadyWriteEnvelope.Need(a.Index==b.Index&&a.Flags==b.Flags&&a.Color.Equals(b.Color)&&a.Water==b.Water&&a.Rotation==b.Rotation&&a.Key>=0&&a.Key<graph.Keys.Length&&b.Key>=0&&b.Key<e.Keys.Length&&graph.Keys[a.Key]==e.Keys[b.Key],"planned selected raw/key row changed");}}}}}}
}
