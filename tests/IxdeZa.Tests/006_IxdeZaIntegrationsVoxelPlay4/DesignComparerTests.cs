/*
 * Checks VoxelDesignNativeComparer, which compares a region's cells stored as pages with the same
 * cells in 4096-voxel chunk arrays and returns the index of the first differing cell, or -1. The
 * native and managed paths must give the same answer. An optional bit mask leaves cells out, and
 * chunk or page arrays of the wrong count or size throw.
 */
using System;
using IxdeZa.Integrations.VoxelPlay4.AuthoringNative;
using VoxelPlay;
using Xunit;

namespace IxdeZa.Tests.IntegrationsVoxelPlay4
{
    public class DesignComparerTests
    {
        // A 20 x 2 x 1 region from x = 10 spans chunks 0 and 1 along x; its 40 cells fit one page.
        static Voxel Stone(byte red = 100) => new Voxel { typeIndex = 3, opaque = 15, red = red, green = 90, blue = 80 };

        /// <summary>
        /// The chunk index is y * 256 + (x &amp; 15) with z = 0, and x &gt;&gt; 4 picks the chunk,
        /// so world x 10 to 15 land in chunk 0 and 16 to 29 in chunk 1. The page is filled in the
        /// same order, x fastest and then y.
        /// </summary>
        static (Voxel[][] chunks, Voxel[][] pages) Matching()
        {
            var chunks = new[] { new Voxel[4096], new Voxel[4096] };
            var page = new Voxel[40];
            int o = 0;
            for (int y = 0; y < 2; y++)
                for (int x = 10; x < 30; x++, o++)
                {
                    chunks[x >> 4][y * 256 + (x & 15)] = Stone();
                    page[o] = Stone();
                }
            return (chunks, new[] { page });
        }

        [Fact]
        public void Compare_finds_the_first_cell_that_differs_whether_or_not_burst_is_asked_for()
        {
            // Origin (10, 0, 0) and size 20 x 2 x 1 make x run from 10 to 29, touching chunks 0
            // and 1, hence ChunkCount 2.
            var comparer = new VoxelDesignNativeComparer(10, 0, 0, 20, 2, 1);
            Assert.Equal(2, comparer.ChunkCount);
            var (chunks, pages) = Matching();
            Assert.Equal(-1, comparer.Compare(chunks, pages, useNative: true));
            Assert.Equal(-1, comparer.Compare(chunks, pages, useNative: false));

            // World (17, 1, 0) is cell 27 (x fastest, then y); it sits in chunk 1 at 1 * 256 + 1.
            chunks[1][257] = Stone(red: 101);
            // Burst is off here, so asking for the native path must still give the managed path's
            // answer.
            Assert.False(VoxelDesignNativeComparer.IsBurstEnabled);
            Assert.Equal(27, comparer.Compare(chunks, pages, useNative: true));
            Assert.Equal(27, comparer.Compare(chunks, pages, useNative: false));

            // An empty cell's colour does not count, its type does.
            pages[0][3] = new Voxel { red = 9 };
            chunks[0][13] = new Voxel { red = 200 };
            Assert.Equal(27, comparer.Compare(chunks, pages));
            chunks[0][13] = Stone();
            Assert.Equal(3, comparer.Compare(chunks, pages));
        }

        [Fact]
        public void Compare_skips_cells_left_out_of_the_mask_and_rejects_wrong_shapes()
        {
            var comparer = new VoxelDesignNativeComparer(10, 0, 0, 20, 2, 1);
            var (chunks, pages) = Matching();
            chunks[1][257] = Stone(red: 1);
            // Five bytes give 40 bits, one per cell. With every bit set, every cell is compared.
            byte[] mask = new byte[5];
            for (int i = 0; i < mask.Length; i++) mask[i] = 0xFF;
            // Clearing bit 27 (byte 27 >> 3 = 3, bit 27 & 7 = 3) leaves the differing cell out, so
            // no difference is found.
            mask[27 >> 3] &= unchecked((byte)~(1 << (27 & 7)));
            Assert.Equal(-1, comparer.Compare(chunks, pages, mask));

            // One chunk instead of two, a 39-cell page instead of 40, and a width of 65 are each
            // refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => comparer.Compare(new[] { new Voxel[4096] }, pages));
            Assert.Throws<ArgumentException>(() => comparer.Compare(chunks, new[] { new Voxel[39] }));
            Assert.Throws<ArgumentException>(() => new VoxelDesignNativeComparer(0, 0, 0, 65, 1, 1));
        }
    }
}
