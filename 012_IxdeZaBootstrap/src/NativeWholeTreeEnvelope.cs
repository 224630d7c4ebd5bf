/*
 * Holds a fixed-shape snapshot of one tree placement read: a header, skip and ordered-read
 * receipts, captured cells and chunk metadata, key bindings and a 128-entry cache receipt.
 * RequireShape checks the header ranges and checks that each array length matches the counts in
 * the header. Key and ResolveDeclaredAlias map voxel type indices and chunk coordinates to binding
 * slots and aliases. RequireSame compares two envelopes field by field and calls
 * clock.Check(false) on each loop step. Every violation throws InvalidOperationException through
 * Need, and NativeWholeTreeGraphProof applies the same rule to the deferred write graph.
 */
using System;
using VoxelPlay;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Bootstrap
{
	internal sealed class NativeWholeTreeEnvelope
	{
		internal NativeWholeTreeHeader Header; internal NativeWholeTreeSkip[] Skip; internal NativeWholeTreeRead[] Reads;
		internal NativeReadyCell[] Cells; internal NativeReadyMetadata[] Metadata; internal NativeReadyBinding[] Bindings;
		internal string[] Keys; internal NativeWholeTreeCache[] Cache;

		internal static void Need(bool ok,string why){if(!ok)throw new InvalidOperationException("TREE read authority: "+why);}
		/// <summary>
		/// Rounds up to a multiple of 8, so 13 becomes 20 &amp; ~7 = 16 and 16 stays 16; checked
		/// makes an overflow throw instead of wrapping.
		/// </summary>
		internal static long Align(long n){return checked(n+7)&~7L;}
		/// <summary>
		/// Counts 24 fixed bytes plus two bytes per character, with one extra character; a key of
		/// length 5 gives 24+12=36, which aligns to 40.
		/// </summary>
		internal static long KeyBytes(string key){return Align(checked(24+2*(key.Length+1L)));}
		/// <summary>
		/// Cell and metadata terms use 1+2b and min(256, 1+2b), the same array lengths RequireShape
		/// enforces; h=b=k=1 with q=qhash=0 gives 224+24+32+144+72+40+2048 = 2584.
		/// </summary>
		internal static long Variable(int h,int b,int k,long q,long qhash)
		{ return checked(224+24L*h+32L*b+48*(1+2L*b)+24*Math.Min(256L,1+2L*b)+40L*k+q+2048+qhash); }

		internal static void RequireShape(NativeWholeTreeEnvelope e, int aliases)
		{
			// A null envelope passes without any checks.
			if(e==null)return;
			var h=e.Header;
			Need(h.Version==1&&h.H>0&&h.H<=10000&&h.B>0&&h.B<=65536&&h.K>0&&aliases>0&&aliases<=256&&h.RootAlias>=0&&h.RootAlias<aliases&&h.SelectedSlot>=0&&h.SelectedSlot<20000&&h.SelectedModel>=0&&h.RootIndex>=0&&h.RootIndex<4096&&h.Rotation>=0&&h.Rotation<=3&&h.InitialStamp>=0&&h.InitialStamp<int.MaxValue,"shape header invalid");
			// B=200 gives 401 cell slots but only 256 metadata slots.
			int cells=checked(1+2*h.B); int meta=Math.Min(256,cells);
			// A and U are the fill counters that Cell and Meta advance; A may reach the full cell
			// count, and U must be at least 1.
			Need(e.Skip!=null&&e.Skip.Length==h.H&&e.Reads!=null&&e.Reads.Length==h.B&&e.Cells!=null&&e.Cells.Length==cells&&e.Metadata!=null&&e.Metadata.Length==meta&&e.Bindings!=null&&e.Bindings.Length==h.K&&e.Keys!=null&&e.Keys.Length==h.K&&e.Cache!=null&&e.Cache.Length==128&&h.A>=0&&h.A<=cells&&h.U>0&&h.U<=meta,"shape array/header lengths changed");
			// FinalStamp must equal the stamp that NextStamp derives from InitialStamp.
			Need(NativeTreePlacementProjection.NextStamp(h.InitialStamp).Stamp==h.FinalStamp,"shape stamp transition changed");
			// When no random draw was used, the index, bits, seed and Rotation must all be zero
			// and the seed hash must be null.
			Need(h.RandomUsed?h.RandomIndex>=0&&h.RandomIndex<8192&&h.SeedContextHash!=null:h.RandomIndex==0&&h.RandomBits==0&&h.Seed==0&&h.SeedContextHash==null&&h.Rotation==0,"shape random/default fields changed");
		}
		internal int Key(int type, VoxelDefinition[] definitions, NativeTreeModelImage clock)
		{
			// Types 0, 1 and 2 become the literal keys -1, -2 and -3 with no binding lookup.
			if(type<=2)return -1-type;
			// With definitions null, each binding's stored facts index is compared; otherwise
			// definitions[i] must line up with binding slot i.
			for(int i=0;i<Header.K;i++){clock.Check(false);if((definitions==null?Bindings[i].Facts.Index:definitions[i].index)==type)return i;}
			throw new InvalidOperationException("TREE read authority: nonliteral type has no stable binding");
		}
		internal int ResolveDeclaredAlias(NativeTreeChunkFact[] facts, ChunkCoord coordinate, int origin, NativeTreeModelImage clock)
		{
			// facts.Length serves as the alias count. Origin 1 must resolve to the root alias and
			// origin 2 to a non-root alias.
			RequireShape(this,facts.Length);Need(origin==1||origin==2,"unknown Origin");
			int result=-1;
			for(int i=0;i<Header.U;i++)
			{
				clock.Check(false);int a=Metadata[i].Alias;
				Need(a>=0&&a<facts.Length,"operand alias out of bounds");
				NativeTreeRingLayout.Coordinates(facts[a].Position,out int x,out int y,out int z);
				// A second declared alias at the same coordinate throws.
				if(coordinate.X==x&&coordinate.Y==y&&coordinate.Z==z){Need(result<0,"duplicate declared coordinate");result=a;}
			}
			Need(result>=0&&(origin==1?result==Header.RootAlias:result!=Header.RootAlias),"undeclared/weaker operand Origin");
			return result;
		}
		internal void RequireSame(NativeWholeTreeEnvelope other, NativeTreeModelImage clock, bool index=true)
		{
			// Array lengths are compared before the loops, so indexing other's arrays below stays
			// in bounds.
			Need(other!=null&&Header.Same(other.Header)&&Skip.Length==other.Skip.Length&&Reads.Length==other.Reads.Length&&Cells.Length==other.Cells.Length&&Metadata.Length==other.Metadata.Length&&Bindings.Length==other.Bindings.Length&&Keys.Length==other.Keys.Length&&Cache.Length==other.Cache.Length,"header/array shape changed");
			for(int i=0;i<Keys.Length;i++){clock.Check(false);Need(Keys[i]==other.Keys[i]&&Bindings[i].Key==other.Bindings[i].Key&&Bindings[i].CachedLight==other.Bindings[i].CachedLight&&NativeReadyWriteEnvelope.SameFacts(Bindings[i].Facts,other.Bindings[i].Facts,index),"binding/key changed");}
			for(int i=0;i<Skip.Length;i++){clock.Check(false);Need(Skip[i].Same(other.Skip[i]),"prefix receipt changed");}
			for(int i=0;i<Reads.Length;i++){clock.Check(false);Need(Reads[i].Same(other.Reads[i]),"ordered bit receipt changed");}
			for(int i=0;i<Cells.Length;i++)
			{
				clock.Check(false);var a=Cells[i];var b=other.Cells[i];
				// With index false, cells compare by stable key instead of raw type index.
				bool same=a.Alias==b.Alias&&a.Index==b.Index&&a.InitialKey==b.InitialKey&&a.ProjectedKey==b.ProjectedKey&&(index?NativeCurrentChunkLayout.RawSame(a.Initial,b.Initial):RawKeySame(a.Initial,b.Initial,a.InitialKey,b.InitialKey))&&(index?NativeCurrentChunkLayout.RawSame(a.Projected,b.Projected):RawKeySame(a.Projected,b.Projected,a.ProjectedKey,b.ProjectedKey));
				Need(same,"ordered cell projection changed");
			}
			for(int i=0;i<Metadata.Length;i++){clock.Check(false);Need(Metadata[i].Alias==other.Metadata[i].Alias&&NativeReadyWriteEnvelope.SameMeta(Metadata[i].Initial,other.Metadata[i].Initial)&&NativeReadyWriteEnvelope.SameMeta(Metadata[i].Projected,other.Metadata[i].Projected),"metadata projection changed");}
			for(int i=0;i<128;i++){clock.Check(false);Need(Cache[i].Same(other.Cache[i]),"cache receipt changed");}
		}
		/// <summary>
		/// Keys must match first; b's typeIndex is then overwritten with a's, so RawSame judges
		/// only the other fields.
		/// </summary>
		internal static bool RawKeySame(Voxel a,Voxel b,int ak,int bk){if(ak!=bk)return false;b.typeIndex=a.typeIndex;return NativeCurrentChunkLayout.RawSame(a,b);}
	}

	internal static class NativeWholeTreeGraphProof
	{
		internal static void Require(NativeDeferredGraph graph)
		{
			// Roots must have seven entries; only roots 1 and 3 are inspected.
			NativeWholeTreeEnvelope.Need(graph!=null&&!graph.Vegetation&&graph.Roots!=null&&graph.Roots.Length==7&&graph.Nodes!=null,"missing planned write dispatch graph");
			int creation=graph.Roots[1],ready=graph.Roots[3];
			// Both root indices must be in range, and their nodes must have Count 0.
			NativeWholeTreeEnvelope.Need(creation>=0&&creation<graph.Nodes.Length&&ready>=0&&ready<graph.Nodes.Length&&graph.Nodes[creation].Count==0&&graph.Nodes[ready].Count==0,"planned preceding creation/READY dispatch nonempty");
		}
	}
}
