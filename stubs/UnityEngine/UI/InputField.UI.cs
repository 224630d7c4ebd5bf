// Stand-in for UnityEngine.UI.InputField.keyboardType: the on-screen keyboard a touch device would
// show; kept only.
namespace UnityEngine.UI
{
    public partial class InputField
    {
        public TouchScreenKeyboardType keyboardType { get; set; }
    }
}
