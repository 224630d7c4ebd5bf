// Stand-in for UnityEngine.UI.GridLayoutGroup (children in a grid of cells).
namespace UnityEngine.UI
{
    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        /// <summary>
        /// This stub keeps the count as given; Unity raises a count below 1 to 1.
        /// </summary>
        public int constraintCount { get; set; } = 2;
    }
}
