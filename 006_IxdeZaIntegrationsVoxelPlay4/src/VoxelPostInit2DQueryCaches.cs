/*
 * Computes the values that a TerrainDefaultGenerator keeps in private fields for 2D height and
 * moisture queries, stores them by reflection, and later checks that the stored fields still match
 * a fresh computation. Derive reads the water level, max height and step settings. Apply writes
 * the result into the fields. RequireCurrent recomputes with the finiteness guard on and compares
 * every field, floats bit for bit. A field that cannot be found throws instead of being skipped.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using VoxelPlay;

namespace IxdeZa.Integrations.VoxelPlay4
{
    internal static class VoxelPostInit2DQueryCaches
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
        internal readonly struct Values
        {
            internal readonly float Sea;
            internal readonly float Beach;
            internal readonly float Inverse;
            internal readonly int Altitude;
            internal readonly int Moisture;
            internal Values(float sea,float beach,float inverse,int altitude,int moisture)
            { Sea = sea; Beach = beach; Inverse = inverse; Altitude = altitude; Moisture = moisture; }
        }
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits { [FieldOffset(0)] internal float Value; [FieldOffset(0)] internal int Bits; }
        /// <summary>
        /// Reads the float's raw bits through two fields that share one offset, so 0 and -0 count
        /// as different, and identical NaN patterns count as equal, which == would not do.
        /// </summary>
        private static int Bits(float value)
        {
            FloatBits box = new FloatBits();
            box.Value = value;
            return box.Bits;
        }
        private static FieldInfo Field(string name)
        {
            return typeof(TerrainDefaultGenerator).GetField(name,Flags) ??
                throw new InvalidOperationException("Pinned native 2D cache unavailable: "+name);
        }
        internal static Values Derive(TerrainDefaultGenerator terrain,bool initializedGuard)
        {
            var steps = terrain.Steps;
            // An index counts only if it lies inside Steps and that step is enabled, so a null
            // Steps disables every index.
            Func<int,bool> enabled = delegate(int i)
            { return steps!=null && i>=0 && i<steps.Length && steps[i].enabled; };
            int altitude = enabled(terrain.terminalStepIndex) ? terrain.terminalStepIndex : -1;
            // Only when graphVersion is below 2 does a missing terminal step fall back to the last
            // enabled step, e.g. enabled flags [true,false,true,false] give 2; otherwise -1 means
            // no altitude step.
            if(altitude<0 && terrain.graphVersion<2 && steps!=null)
                for(int i=steps.Length-1;i>=0;i--)
                    if(steps[i].enabled) { altitude=i; break; }
            int moisture = enabled(terrain.moistureTerminalStepIndex) ?
                terrain.moistureTerminalStepIndex : -1;
            // Inverse falls back to 0 when maxHeight is 0, but Sea and Beach still divide.
            // Example: waterLevel 30 and maxHeight 120 give 0.25, 31/120 ≈ 0.2583 and ≈0.008333.
            var values = new Values(terrain.waterLevel/terrain.maxHeight,
                (terrain.waterLevel+1f)/terrain.maxHeight,
                terrain.maxHeight!=0f ? 1f/terrain.maxHeight : 0f,
                altitude,moisture);
            // RequireCurrent always passes true, so a nonfinite value from maxHeight 0 or NaN
            // inputs throws there instead of being compared.
            if(initializedGuard && (!Finite(terrain.maxHeight) || !Finite(values.Sea) ||
                !Finite(values.Beach) || !Finite(values.Inverse)))
                throw new InvalidOperationException("Nonfinite initialized native query caches.");
            return values;
        }
        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static void Apply(TerrainDefaultGenerator terrain,Values values)
        {
            Field("seaLevelAlignedWithInt").SetValue(terrain,values.Sea);
            Field("beachLevelAlignedWithInt").SetValue(terrain,values.Beach);
            Field("cachedInvMaxHeight").SetValue(terrain,values.Inverse);
            Field("cachedAltitudeTerminalIndex").SetValue(terrain,values.Altitude);
            Field("cachedMoistureTerminalIndex").SetValue(terrain,values.Moisture);
            // The graph-moisture flag is derived from the moisture index: it is true whenever an
            // enabled moisture step was found.
            Field("cachedUsesGraphMoisture").SetValue(terrain,values.Moisture>=0);
        }
        internal static void RequireCurrent(TerrainDefaultGenerator terrain)
        {
            if(terrain==null || !terrain.isInitialized)
                throw new InvalidOperationException("Initialized 2D terrain required.");
            var values=Derive(terrain,true);
            // Throws on the first field that differs from the recomputed value.
            if(Bits((float)Field("seaLevelAlignedWithInt").GetValue(terrain))!=Bits(values.Sea) ||
               Bits((float)Field("beachLevelAlignedWithInt").GetValue(terrain))!=Bits(values.Beach) ||
               Bits((float)Field("cachedInvMaxHeight").GetValue(terrain))!=Bits(values.Inverse) ||
               (int)Field("cachedAltitudeTerminalIndex").GetValue(terrain)!=values.Altitude ||
               (int)Field("cachedMoistureTerminalIndex").GetValue(terrain)!=values.Moisture ||
               (bool)Field("cachedUsesGraphMoisture").GetValue(terrain)!=(values.Moisture>=0))
                throw new InvalidOperationException("Native height/moisture query caches changed.");
        }
    }
}
