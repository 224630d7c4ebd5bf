// Stand-in for UnityEngine.Event: the immediate-mode GUI event being handled. OnGUI is not called by
// the stand-in, so the current event is a repaint, the one every OnGUI pass would see.
namespace UnityEngine
{
    public partial class Event
    {
        static readonly Event s_Current = new Event();

        public static Event current => s_Current;

        public EventType type { get; set; } = EventType.Repaint;
    }
}
