// Stand-in for UnityEngine.EventSystems.StandaloneInputModule (the legacy input module).
namespace UnityEngine.EventSystems
{
    public partial class StandaloneInputModule : BaseInputModule
    {
        public string horizontalAxis { get; set; } = "Horizontal";
        public string verticalAxis { get; set; } = "Vertical";
        public string submitButton { get; set; } = "Submit";
        public string cancelButton { get; set; } = "Cancel";
    }
}
