// Stand-in for UnityEngine.TerrainData: a square heightmap (heights 0..1, [y, x]).
namespace UnityEngine
{
    public partial class TerrainData : Object
    {
        float[,] m_Heights = new float[33, 33];

        public int heightmapResolution
        {
            get => m_Heights.GetLength(0);
            // In this stub, any size is taken and the heights are cleared. Unity rounds the value
            // to a power of two plus one within 33 to 4097.
            set => m_Heights = new float[value, value];
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            float[,] result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = m_Heights[yBase + y, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    m_Heights[yBase + y, xBase + x] = heights[y, x];
        }
    }
}
