// Stand-in for Unity.Profiling.ProfilerCategory (profiler counter groups).
namespace Unity.Profiling
{
    public readonly partial struct ProfilerCategory
    {
        readonly ushort m_Id;
        public ProfilerCategory(ushort id) { m_Id = id; }
        /// <summary>
        /// Every name-built category gets id 0, the same id as Render, whereas Unity registers each
        /// new name under an id of its own.
        /// </summary>
        public ProfilerCategory(string name) { m_Id = 0; Name = name; }
        /// <summary>
        /// Null for every built-in category, because only the string constructor sets it; Unity
        /// returns the category's name.
        /// </summary>
        public string Name { get; }

        public static ProfilerCategory Render => new ProfilerCategory(0);
        public static ProfilerCategory Scripts => new ProfilerCategory(1);
        public static ProfilerCategory Gui => new ProfilerCategory(2);
        public static ProfilerCategory Physics => new ProfilerCategory(3);
        public static ProfilerCategory Animation => new ProfilerCategory(4);
        public static ProfilerCategory Ai => new ProfilerCategory(5);
        public static ProfilerCategory Audio => new ProfilerCategory(6);
        public static ProfilerCategory Video => new ProfilerCategory(7);
        public static ProfilerCategory Particles => new ProfilerCategory(8);
        public static ProfilerCategory Lighting => new ProfilerCategory(9);
        public static ProfilerCategory Network => new ProfilerCategory(10);
        public static ProfilerCategory Loading => new ProfilerCategory(11);
        public static ProfilerCategory Vr => new ProfilerCategory(12);
        public static ProfilerCategory Input => new ProfilerCategory(13);
        public static ProfilerCategory Memory => new ProfilerCategory(14);
        public static ProfilerCategory VirtualTexturing => new ProfilerCategory(15);
        public static ProfilerCategory FileIO => new ProfilerCategory(16);
        public static ProfilerCategory Internal => new ProfilerCategory(17);
    }
}
