namespace IxdeZa.Packs.Isekai.Runtime
{
    using IxdeZa.Core.Content;
    using IxdeZa.Packs.BuiltIn;

    // How each world looks: its fog, the floor of its ambient light and the scales of its weather.
    public static class IsekaiAtmosphere
    {
        public readonly struct Sky
        {
            public Sky(float fogScale, float fogR, float fogG, float fogB, bool fogTinted, float ambientFloor,
                float clear, float overcast, float rain, float mist)
            {
                FogScale = fogScale; FogR = fogR; FogG = fogG; FogB = fogB; FogTinted = fogTinted;
                AmbientFloor = ambientFloor; Clear = clear; Overcast = overcast; Rain = rain; Mist = mist;
            }

            public float FogScale { get; }   // scales the scene's own fog range
            public float FogR { get; }
            public float FogG { get; }       // the fog colour
            public float FogB { get; }
            public bool FogTinted { get; }   // whether the fog takes that colour
            public float AmbientFloor { get; }
            // The weather's scales.
            public float Clear { get; }
            public float Overcast { get; }
            public float Rain { get; }       // rain intensity scale (0 = dry)
            public float Mist { get; }
        }

        /// <summary>
        /// Fog range is cut to 0.55 of the scene's own and tinted. The ambient light is floored at
        /// 0.27.
        /// </summary>
        public static readonly Sky Home = new Sky(
            fogScale: 0.55f, fogR: 0.98f, fogG: 0.97f, fogB: 0.93f, fogTinted: true, ambientFloor: 0.27f,
            clear: 5f, overcast: 2f, rain: 2f, mist: 1.5f);
        /// <summary>
        /// Untinted fog at the scene's own range and no ambient floor. The rain scale is 0, so this
        /// world stays dry.
        /// </summary>
        public static readonly Sky Kingdom = new Sky(
            fogScale: 1f, fogR: 1f, fogG: 1f, fogB: 1f, fogTinted: false, ambientFloor: 0f,
            clear: 6f, overcast: 2f, rain: 0f, mist: 1.5f);

        public static Sky For(ContentKey dimension)
        {
            if (dimension == BuiltInWorldPackIds.GroundDimension) return Home;
            if (dimension == BuiltInWorldPackIds.FloatingIslandsDimension) return Kingdom;
            // Any other dimension gets a neutral sky: fog as the scene sets it, no floor, and
            // every weather scale but Clear at 0. A new Sky is built on each such call.
            return new Sky(1f, 1f, 1f, 1f, fogTinted: false, ambientFloor: 0f,
                clear: 1f, overcast: 0f, rain: 0f, mist: 0f);
        }
    }
}
