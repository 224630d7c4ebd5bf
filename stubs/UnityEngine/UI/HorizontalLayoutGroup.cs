// Stand-in for UnityEngine.UI.HorizontalLayoutGroup (children in a row).
namespace UnityEngine.UI
{
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
