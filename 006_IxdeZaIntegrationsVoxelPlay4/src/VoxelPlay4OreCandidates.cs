/*
 * Recomputes the ore vein cells of one chunk from a deterministic hash of the rule, world seed and
 * chunk coordinates, and derives a per-chunk biome probability in the same way. Hashing uses
 * FNV-1a style steps, Text for strings and Mix for 32-bit values. The hash seeds a xorshift32
 * stream that Range draws from in a fixed order, so identical inputs yield identical visits, and
 * reordering any Range call changes every later result.
 */
using System;
using UnityEngine;
using IxdeZa.Core.Content;

namespace IxdeZa.Integrations.VoxelPlay4
{
    /// <summary>
    /// Recomputes the owner chunk's random veins without allocating or
    /// mutating the world.
    /// </summary>
    public sealed class VoxelPlay4OreCandidates
    {
        private readonly VoxelPlay4BiomeOreOverride _rule;
        /// <summary>
        /// Hash of the biome and ore keys, computed once and mixed with the seed and chunk on each
        /// call.
        /// </summary>
        private readonly uint _identity;

        /// <summary>
        /// A vein of n cells takes n-1 single steps, so its cells can lie up to VeinMaxSize-1 cells
        /// outside the owner chunk's 16-cell cube.
        /// </summary>
        public int MaximumReach => _rule.VeinMaxSize-1;

        /// <summary>Deterministic biome probability for one owner chunk.</summary>
        public static double BiomeProbability(Vector3Int owner,int worldSeed,
            ContentKey biome)
        {
            // Seeds from the biome text alone, not from the ore rule, then advances the generator
            // once and divides the state by 2^32, giving a value in [0, 1).
            if(!biome.IsValid)throw new ArgumentException(
                "Biome identity is required.",nameof(biome));
            uint value=Mix(Mix(Mix(Mix(Text(2166136261U,biome.Value),
                (uint)worldSeed),(uint)owner.x),(uint)owner.y),(uint)owner.z);
            // xorshift32 stays at zero forever from a zero state, so zero is replaced with a fixed
            // nonzero value.
            if(value==0)value=0x9E3779B9U;
            // Only the state change matters here; the drawn number is discarded.
            Range(ref value,0,1); 
            return value/4294967296.0;
        }

        public VoxelPlay4OreCandidates(VoxelPlay4BiomeOreOverride rule)
        {
            _rule=rule??throw new ArgumentNullException(nameof(rule));
            _identity=Identity(rule.BiomeKey,rule.OreVoxelKey);
        }

        public void VisitOwner(Vector3Int ownerChunk,int worldSeed,
            Action<Vector3Int> visit)
        {
            if(visit==null)throw new ArgumentNullException(nameof(visit));
            // Multiplying chunk coordinates by 16 gives the chunk's first cell; checked arithmetic
            // throws on overflow instead of wrapping.
            Vector3Int origin=checked(new Vector3Int(ownerChunk.x*16,
                ownerChunk.y*16,ownerChunk.z*16));
            uint state=Mix(Mix(Mix(Mix(_identity,(uint)worldSeed),
                (uint)ownerChunk.x),(uint)ownerChunk.y),(uint)ownerChunk.z);
            if(state==0)state=0x9E3779B9U;
            int count=Range(ref state,_rule.VeinsCountMin,_rule.VeinsCountMax);
            // Each vein starts at a random cell in the chunk and walks size cells, visiting the
            // current cell before each move.
            for(int vein=0;vein<count;vein++)
            {
                Vector3Int position=checked(new Vector3Int(
                    origin.x+Range(ref state,0,15),
                    origin.y+Range(ref state,0,15),
                    origin.z+Range(ref state,0,15)));
                int size=Range(ref state,_rule.VeinMinSize,_rule.VeinMaxSize);
                for(int step=0;step<size;step++)
                {
                    visit(position);
                    // No direction is drawn after the final cell, so the stream advances exactly
                    // once per move.
                    if(step+1==size)break;
                    // Five outcomes, 0 through 4: down, +x, -z, -x or +z. The walk never moves up
                    // and can revisit a cell, so visit may receive the same position twice.
                    switch(Range(ref state,0,4))
                    {
                        case 0:position.y=checked(position.y-1);break;
                        case 1:position.x=checked(position.x+1);break;
                        case 2:position.z=checked(position.z-1);break;
                        case 3:position.x=checked(position.x-1);break;
                        case 4:position.z=checked(position.z+1);break;
                    }
                }
            }
        }

        private static uint Identity(ContentKey biome,ContentKey ore)
        {
            // Hashes the biome text, a uint.MaxValue separator and the ore text, in that order.
            return Text(Mix(Text(2166136261u,biome.Value),uint.MaxValue),
                ore.Value);
        }

        private static uint Text(uint hash,string text)
        {
            // The length is folded in before the characters, so strings stay delimited when
            // several are chained.
            hash=Mix(hash,(uint)text.Length);
            foreach(char value in text)
            {
                // Each UTF-16 char contributes its low byte, then its high byte.
                hash=(hash^(byte)value)*16777619U;
                hash=(hash^(byte)(value>>8))*16777619U;
            }
            return hash;
        }

        private static uint Mix(uint hash,uint value)
        {
            // Folds the four bytes of value, lowest first, in the FNV-1a way.
            for(int i=0;i<4;i++)
            {
                hash=(hash^(byte)value)*16777619U;
                value>>=8;
            }
            return hash;
        }

        /// <summary>xorshift32 step with a multiply-shift range reduction.</summary>
        private static int Range(ref uint state,int min,int max)
        {
            state^=state<<13;
            state^=state>>17;
            state^=state<<5;
            // The span is worked out in 64 bits so max-min+1 cannot overflow int. Example:
            // Range(0,15) has span 16 and returns the top 4 bits of the new state, while
            // Range(0,4) has span 5 and returns floor(state·5/2^32).
            uint span=unchecked((uint)((long)max-min+1));
            return checked(min+(int)((ulong)state*span>>32));
        }
    }
}
