/*
 * Pins the limits the planting grid, the wild plant switches and harvesting must keep. Each test
 * starts a fresh world through Play.Start, sometimes with a config file line. It then places or
 * picks as the player and counts the live plants, items and ZDO values that result.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ObteLin.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData(1, 5)]
        [InlineData(2, 5)]
        [InlineData(3, 9)]
        [InlineData(15, 101)]
        public void Grid_IsClampedTo2Through10AndPlantsTheCentreOnce(int size, int plants)
        {
            // An even grid has no cell on the centre, which the placement itself plants.
            var w = Play.Start($"[Ayarlar]\nIzgaraBoyutu = {size}\n");
            // Placement cost is switched off so that 101 plants never run out of seeds.
            w.Player.m_noPlacementCost = true;
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f, shift: true);

            Vector3[] at = Play.Positions<Pickable>();
            Assert.Equal(plants, at.Length);
            // Distinct positions prove the centre is not planted a second time.
            Assert.Equal(plants, at.Distinct().Count());
        }

        [Fact]
        public void Grid_TurnsWithTheGhostAtTheWildPlantSpacing()
        {
            var w = Play.Start("[Ayarlar]\nIzgaraBoyutu = 2\n");
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f, shift: true, yaw: 45f);

            // Cells at (±0.575, ±0.575) turned by 45 degrees fall on the axes, 0.813 m out.
            Vector3[] cells = Play.Positions<Pickable>().Where(p => Vector3.Distance(p, default) > 0.01f).ToArray();
            Assert.Equal(4, cells.Length);
            // The wild plant spacing is 1.15 m, so the cells sit at ±0.575; after a 45-degree turn
            // they lie on the axes at 0.575 × √2 ≈ 0.8132 m.
            Assert.All(cells, p => Assert.True(System.Math.Min(System.Math.Abs(p.x), System.Math.Abs(p.z)) < 1e-4 && System.Math.Abs(Vector3.Distance(p, default) - 0.8132f) < 1e-3));
        }

        [Fact]
        public void Grid_SkipsOccupiedCells()
        {
            var w = Play.Start();
            w.Give("CarrotSeeds", 10);
            // Lands exactly on the grid cell one step along z from the centre.
            w.Place("sapling_carrot", 10f, 1.025f);
            w.Place("sapling_carrot", 10f, 0f, shift: true);

            // The earlier sapling, the centre and the 19 tilled, free cells.
            Vector3[] at = Play.Positions<Plant>();
            Assert.Equal(21, at.Length);
            Assert.Equal(21, at.Distinct().Count());
        }

        [Theory]
        [InlineData(false, 5, 0)]
        [InlineData(true, 9, 5)]
        public void Grid_StopsWhenThePlayerCannotPayUnlessTheCheatIsOn(bool noCost, int plants, int seedsLeft)
        {
            var w = Play.Start("[Ayarlar]\nIzgaraBoyutu = 3\n");
            // Leaves 5 raspberries, enough for only five of the nine plants.
            w.Player.GetInventory().RemoveItem("Raspberry", 15);
            w.Player.m_noPlacementCost = noCost;
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f, shift: true);

            // Without the cheat the grid stops after five plants and no seeds are left; with it
            // all nine are planted and the 5 seeds remain untouched.
            Assert.Equal((plants, seedsLeft), (Play.Live<Pickable>().Length, w.Count("Raspberry")));
        }

        [Theory]
        [InlineData("ModAktif")]
        [InlineData("YabaniBitkiEkimiAktif")]
        public void WildPlants_AreNotAddedWhenSwitchedOff(string setting)
        {
            var w = Play.Start($"[Genel]\n{setting} = false\n");
            // Either setting off is enough to keep the wild plant pieces and prefabs out of the
            // game.
            Assert.Equal("sapling_carrot", w.Cultivator.m_pieces.Single().name);
            Assert.Null(w.Scene.GetPrefab("Dorvovik_Plant_Raspberry"));
        }

        [Fact]
        public void Harvest_IsRefusedWhileGrowing()
        {
            var w = Play.Start();
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f);
            w.Net.PassTime(2699);

            // One second early, picking is refused: nothing is given or dropped, and the timer
            // stays at 0.
            Assert.False(w.Interact(0f, 0f));
            Assert.Equal((19, 0, 0f), (w.Count("Raspberry"), Play.Ground(), Play.At(0f, 0f).Zdo().GetFloat("Dorvovik_EkimSaniye")));
        }

        [Fact]
        public void Harvest_FallsToTheGroundWhenTheInventoryIsFull()
        {
            var w = Play.Start();
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f);
            w.Net.PassTime(2700);
            // An inventory with no room makes all three berries drop to the ground.
            w.Player.m_inventory = new Inventory(0);

            Assert.True(w.Interact(0f, 0f));
            Assert.Equal(3, Play.Ground());
        }

        [Fact]
        public void Growth_IsCompletedOnlyByTheOwner()
        {
            var w = Play.Start();
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f);
            ZDO zdo = Play.At(0f, 0f).Zdo();
            // Hands the ZDO to another peer, so this client no longer owns it.
            zdo.Owner = 2;

            w.Net.PassTime(2700);
            Assert.True(zdo.GetBool("picked"));
            // Readiness is computed from the stored time and shown even though only the owner may
            // clear picked.
            Assert.StartsWith("Raspberry (Hasada Hazir", Play.At(0f, 0f).GetHoverText());
            Assert.True(zdo.GetBool("picked"));

            zdo.Owner = ZNet.LocalPeer;
            // Back with its owner, reading the hover text is enough to clear picked.
            Play.At(0f, 0f).GetHoverText();
            Assert.False(zdo.GetBool("picked"));
        }
    }
}
