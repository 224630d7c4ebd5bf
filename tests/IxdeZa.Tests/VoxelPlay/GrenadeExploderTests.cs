/*
 * Tests a grenade by calling its collision handler directly through SendMessage above flat ground
 * at 60.5. The first test checks that voxels within the blast radius are cleared, that voxels
 * beyond it are kept, and that the grenade object is destroyed by the next frame. The second test
 * places stone in the crater after the first contact and checks that a second contact leaves it in
 * place.
 */
using UnityEngine;
using VoxelPlay;
using VoxelPlayDemos;
using Xunit;

namespace IxdeZa.Tests.VoxelPlayDemos
{
    [Collection("UnityEngine")]
    public class GrenadeExploderTests
    {
        public GrenadeExploderTests() => EngineLoop.Reset();

        /// <summary>
        /// Coordinates ending in .5 aim at cell centres, and a cell counts as empty when it has no
        /// content.
        /// </summary>
        static bool Empty(DemoWorld demo, double x, double y, double z) => !demo.Env.GetVoxel(new Vector3d(x, y, z)).hasContent;

        [Fact]
        public void Landing_blows_a_hole_and_removes_the_grenade()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            demo.Env.ChunkCheckArea(new Vector3d(8, 56, 8), new Vector3(10, 10, 10));
            var grenade = new GameObject("Grenade");
            grenade.transform.position = new Vector3(8.5f, 61f, 8.5f);
            grenade.AddComponent<GrenadeExploder>();

            // A default Collision is enough to call the handler without any physics contact.
            grenade.SendMessage("OnCollisionEnter", new Collision());

            // The surface voxel under the grenade and those within the 5 voxel radius are gone;
            // the ground beyond the radius is left.
            Assert.True(Empty(demo, 8.5, 60.5, 8.5));
            Assert.True(Empty(demo, 8.5, 57.5, 8.5));
            // Taking the grenade at y = 61, this cell is about sqrt(3² + 1.5²) ≈ 3.35 away and the
            // one at 57.5 is 3.5 below, so both lie inside 5; the cell at 54.5 is 6.5 below and
            // the one at 15.5 is 7 across, so both lie outside.
            Assert.True(Empty(demo, 11.5, 59.5, 8.5));
            Assert.False(Empty(demo, 8.5, 54.5, 8.5));
            Assert.False(Empty(demo, 15.5, 60.5, 8.5));
            // Unity applies Destroy at the end of the frame, so one frame must run before the ==
            // null check.
            EngineLoop.RunFrame();
            Assert.True(grenade == null);
        }

        [Fact]
        public void Further_contacts_in_the_same_step_do_not_explode_again()
        {
            DemoWorld demo = DemoWorld.Create(DemoWorld.Flat(60.5f));
            var grenade = new GameObject("Grenade");
            grenade.transform.position = new Vector3(8.5f, 61f, 8.5f);
            grenade.AddComponent<GrenadeExploder>();
            grenade.SendMessage("OnCollisionEnter", new Collision());
            // The stone fills the cleared surface cell, and the second contact must leave it
            // there.
            demo.Env.VoxelPlace(new Vector3d(8.5, 60.5, 8.5), demo.Stone);

            grenade.SendMessage("OnCollisionEnter", new Collision());

            Assert.False(Empty(demo, 8.5, 60.5, 8.5));
        }
    }
}
