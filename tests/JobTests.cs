/*
 * Runs the plug-in through the host example world one job at a time. Each test calls Play.Start to
 * get a fresh world and config file, acts as the player through Place, Interact and Net.PassTime,
 * then checks inventory counts, ZDO keys, hover text and live objects. Times are in seconds: 2700
 * s is the default 45-minute growth, and 1800 s is the game's own respawn. Counts rest on the
 * world's starting inventory, in which one planting leaves 19 raspberries.
 */
using System.Linq;
using Dorvovik_Core;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ObteLin.Tests
{
    /// <summary>One test for each job of the plug-in, played the way a player plays it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The plug-in appends this to a wild pickable's own hover text; the hover test checks it
        /// on the blueberry bush.
        /// </summary>
        private const string Hint = "\n[Sol Shift + E] Alandaki Tum Ekinleri Topla";

        [Fact]
        public void Load_BindsSettingsHandsFiveToTheMenuAndAppliesThePatches()
        {
            // Only HasatMenzili is written to the config, so the test can tell a value read from
            // the file apart from the bound defaults.
            Play.Start("[Ayarlar]\nHasatMenzili = 12\n");

            Assert.True(SmartFarmPlugin.ModAktif.Value && SmartFarmPlugin.YabaniBitkiEkimiAktif.Value);
            // 12 comes from the file; 5, 3 and 45 are what the plug-in binds when the file is
            // silent.
            Assert.Equal(new[] { 5, 12, 3, 45 }, new[] { SmartFarmPlugin.IzgaraBoyutu, SmartFarmPlugin.HasatMenzili, SmartFarmPlugin.HasatMiktari, SmartFarmPlugin.YetismeSuresiDakika }.Select(e => e.Value));
            var menu = CorePlugin.Ayarlar.Values.Where(a => a.Baslik == "Akilli Ciftlik").ToList();
            // A toggle has no bounds, so its empty Min and Max print as ":-". YetismeSuresiDakika
            // is bound but does not reach the menu, which leaves five entries.
            Assert.Equal(new[] { "Mod Aktif:-", "Yabani Bitki Ekimi:-", "Izgara Boyutu (2x2 - 10x10):2-10", "Toplu Hasat Menzili (m):3-20", "Hasat Miktari:1-10" }, menu.Select(a => $"{a.Etiket}:{a.Min}-{a.Max}"));
            // The menu must hold the very config entry, not a copy, so that a change made in the
            // menu reaches the plug-in.
            Assert.Same(SmartFarmPlugin.HasatMenzili, menu[3].Girdi);
            // Play.Start unpatches the GUID before each load, so this counts only the patches from
            // this load.
            Assert.Equal(9, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(SmartFarmPlugin.ModGUID)));
        }

        [Fact]
        public void WildPlants_BecomeHiddenOneSeedPiecesOnceEach()
        {
            var w = Play.Start();
            w.Player.SetLocalPlayer();

            // Cloudberry has a seed but no plant prefab.
            Assert.Equal(new[] { "sapling_carrot", "Dorvovik_Plant_Raspberry", "Dorvovik_Plant_Blueberries", "Dorvovik_Plant_Mushroom" }, w.Cultivator.m_pieces.Select(p => p.name));
            // Each wild plant is served by a generated piece named with the prefix plus the plant.
            Piece piece = w.FindPiece("Dorvovik_Plant_Mushroom");
            Assert.Equal("Mushroom", piece.m_name);
            Assert.Equal("Mushroom icon", piece.m_icon.name);
            // The piece costs exactly one of the plant's own item as its seed.
            Assert.Equal(("Mushroom", 1), (piece.m_resources.Single().m_resItem.m_itemData.m_shared.m_name, piece.m_resources.Single().m_amount));
            // The piece prefab is kept inactive so it never shows up among live objects.
            Assert.False(piece.gameObject.activeInHierarchy);
            Assert.Same(piece.gameObject, w.Scene.GetPrefab("Dorvovik_Plant_Mushroom"));
            // The prefab is registered exactly once in the scene's list.
            Assert.Single(w.Scene.m_prefabs, p => p == piece.gameObject);
            Assert.Contains("Dorvovik_Plant_Mushroom", w.Player.m_knownRecipes);
        }

        [Fact]
        public void PlantOne_LeavesTheRealPlantOnTheGroundWithItsZdo()
        {
            var w = Play.Start();
            // It is aimed half a metre up, yet the check below expects it at y 0.
            w.Place("Dorvovik_Plant_Raspberry", 3f, 4f, y: 0.5f);

            // Only one network view remains, so the placed piece has been replaced by the game's
            // bush instead of sitting beside it.
            ZNetView plant = Play.Live<ZNetView>().Single();
            Assert.Equal("RaspberryBush(Clone)", plant.name);
            Assert.Equal(new Vector3(3f, 0f, 4f), plant.transform.position);
            ZDO zdo = plant.GetZDO();
            // GetFloat falls back to -1 when the key is missing, so 0 proves the planting time was
            // stored at time zero. A planted bush starts out picked and grows from there.
            Assert.Equal((1001L, true, 0f, true), (zdo.GetLong("creator"), zdo.GetBool("Dorvovik_TarlaBitkisi"), zdo.GetFloat("Dorvovik_EkimSaniye", -1f), zdo.GetBool("picked")));
            // One raspberry was paid as the seed.
            Assert.Equal(19, w.Count("Raspberry"));
        }

        [Fact]
        public void GridPlanting_PlantsTheTilledCellsAndTakesASeedEach()
        {
            var w = Play.Start();
            // The ten seeds are added on top of what the world already provides.
            w.Give("CarrotSeeds", 10);
            w.Place("sapling_carrot", 10f, 0f, shift: true);

            // 25 cells, 1.025 m apart; the four corners lie off the tilled ground.
            Vector3[] at = Play.Positions<Plant>();
            Assert.Equal(21, at.Length);
            // Rounding to three places absorbs float error. The five columns are 10 ± 1.025 and 10
            // ± 2.05; for example 10 − 2 × 1.025 = 7.95.
            Assert.Equal(new[] { 7.95f, 8.975f, 10f, 11.025f, 12.05f }, at.Select(p => (float)System.Math.Round(p.x, 3)).Distinct().OrderBy(x => x));
            // The number of carrot seeds expected to remain after the grid is planted.
            Assert.Equal(9, w.Count("Carrot seeds"));
        }

        [Fact]
        public void GridPreview_ShowsAMarkerPerCellWhileShiftIsHeld()
        {
            var w = Play.Start();
            // The preview reads the held key each frame, and RunFrame lets it update.
            Input.SetKey(KeyCode.LeftShift, true);
            w.Player.AimPlacementGhost(w.FindPiece("sapling_carrot"), new Vector3(10f, 0f, 0f), Quaternion.identity);
            MonoBehaviour.RunFrame();
            Renderer[] shown = Markers();
            Assert.Equal(25, shown.Length);
            // Red-dominant markers flag cells that cannot be planted: the same four corners the
            // planting test loses.
            Assert.Equal(4, shown.Count(r => r.material.color.r > r.material.color.g));

            // Wild plant pieces go on any ground, so at 30 m all 25 cells show green.
            w.Player.AimPlacementGhost(w.FindPiece("Dorvovik_Plant_Raspberry"), new Vector3(30f, 0f, 0f), Quaternion.identity);
            MonoBehaviour.RunFrame();
            Assert.Equal(25, Markers().Count(r => r.material.color.g > r.material.color.r));

            Input.SetKey(KeyCode.LeftShift, false);
            MonoBehaviour.RunFrame();
            // Releasing Shift removes every marker on the next frame.
            Assert.Empty(Markers());
        }

        [Fact]
        public void PlantedPlantWakes_WithFlagTimeAndSproutThatPickingKeeps()
        {
            var w = Play.Start();
            // 100 s pass first, so a stored planting time of 100 can only come from the moment of
            // loading.
            w.Net.PassTime(100);
            // A planted mushroom loaded again: its name has the prefix, its ZDO nothing yet.
            Pickable loaded = Object.Instantiate(w.FindPiece("Dorvovik_Plant_Mushroom").gameObject, default(Vector3), Quaternion.identity).GetComponent<Pickable>();

            // A name with the prefix is enough for the plug-in to fill in the flag, the current
            // time and the picked state when the ZDO lacks them.
            Assert.Equal((true, 100f, true), (loaded.Zdo().GetBool("Dorvovik_TarlaBitkisi"), loaded.Zdo().GetFloat("Dorvovik_EkimSaniye"), loaded.Zdo().GetBool("picked")));
            // A growing plant shows its hidden part as a sprout at 0.85 scale, raised 0.15.
            AssertSprout(loaded, 0.85f, 0.15f);
            // 100 s plus 2700 s reaches the full 45 minutes, so the sprout is at full size and
            // back in place.
            w.Net.PassTime(2700);
            AssertSprout(loaded, 1f, 0f);
            // The loaded copy sits at the origin, so this picks it, and growth starts again from a
            // sprout.
            w.Interact(0f, 0f);
            AssertSprout(loaded, 0.85f, 0.15f);
        }

        [Fact]
        public void Regrowth_AfterTheSetMinutesWhileOtherPickablesKeepTheGamesRespawn()
        {
            var w = Play.Start();
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f);
            Pickable wild = w.Wild("BlueberryBush", 20f, 0f);
            w.Interact(20f, 0f);

            // The game would have respawned both after its 30 minutes.
            w.Net.PassTime(2699);
            // One second short of 2700 s, the planted bush is still picked, while the wild one has
            // already respawned.
            Assert.True(Play.At(0f, 0f).Zdo().GetBool("picked"));
            Assert.False(wild.Zdo().GetBool("picked"));
            w.Net.PassTime(1);
            Assert.False(Play.At(0f, 0f).Zdo().GetBool("picked"));
        }

        [Fact]
        public void Harvest_GivesTheSetCountRestartsTheTimerAndPlaysTheEffect()
        {
            var w = Play.Start();
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f);
            w.Net.PassTime(2700);

            Assert.True(w.Interact(0f, 0f));
            // 19 plus HasatMiktari's 3 gives 22, all of it in the inventory.
            Assert.Equal((22, 0), (w.Count("Raspberry"), Play.Ground()));
            // Picking stamps the current time, 2700, as the new planting time, so growth restarts
            // from now.
            Assert.Equal((true, 2700f), (Play.At(0f, 0f).Zdo().GetBool("picked"), Play.At(0f, 0f).Zdo().GetFloat("Dorvovik_EkimSaniye")));
            Assert.Single(Play.Live<Transform>(), t => t.name == "vfx_pick(Clone)");

            w.Wild("BlueberryBush", 20f, 0f);
            // A wild bush is picked by the game itself, which drops its single berry on the
            // ground.
            Assert.True(w.Interact(20f, 0f));
            Assert.Equal(1, Play.Ground());
        }

        [Fact]
        public void AreaHarvest_PicksEverythingWithinTheRadiusEdgeIncluded()
        {
            var w = Play.Start();
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f);
            w.Place("Dorvovik_Plant_Raspberry", 0f, 8f);
            w.Place("Dorvovik_Plant_Raspberry", -8.1f, 0f);
            w.Net.PassTime(2700);
            w.Wild("BlueberryBush", 4f, 0f);

            // Shift turns the single pick into an area harvest around the bush being used.
            Assert.True(w.Interact(0f, 0f, shift: true));
            // 17 raspberries remain after three plantings, plus 3 from each of the two bushes in
            // range.
            Assert.Equal(17 + 6, w.Count("Raspberry"));
            // The wild bush 4 m away is picked too, and its berry lands on the ground.
            Assert.Equal(1, Play.Ground());
            // The bushes at 0 m and 8 m are picked and the one at 8.1 m is not, so a plant lying
            // exactly on the radius counts.
            Assert.False(Play.At(-8.1f, 0f).Zdo().GetBool("picked"));
        }

        [Fact]
        public void HoverText_ShowsGrowthThenReadiness()
        {
            var w = Play.Start();
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f);
            w.Wild("BlueberryBush", 20f, 0f);

            w.Net.PassTime(900);
            // 900 of 2700 s is 33 per cent, with 1800 s, shown as 30:00, left to go.
            Assert.Equal("Raspberry\nYetisme Durumu: %33 (Kalan Sure: 30:00)", Play.At(0f, 0f).GetHoverText());
            w.Net.PassTime(1800);
            // A ready bush shows the harvest count and both keys instead of the progress.
            Assert.Equal("Raspberry (Hasada Hazir - 3x)\n[E] Topla  |  [Sol Shift + E] Toplu Hasat", Play.At(0f, 0f).GetHoverText());
            Assert.Equal("Blueberries\n[E] Pick" + Hint, Play.At(20f, 0f).GetHoverText());
        }

        [Fact]
        public void SaplingProgress_ShowsPercentAndTimeLeftUnlessGrowTimeIsZero()
        {
            var w = Play.Start();
            w.Place("sapling_carrot", 10f, 0f);
            w.Net.PassTime(2950);

            Plant plant = Play.Live<Plant>().Single();
            // The remaining 00:50 puts this sapling's grow time at 3000 s; 2950 / 3000 is about
            // 0.983, shown as 98.
            Assert.Equal("Carrot sapling\nYetisme Durumu: %98 (Kalan Sure: 00:50)", plant.GetHoverText());
            plant.m_growTime = 0f;
            // With a zero grow time there is no progress line, only the name.
            Assert.Equal("Carrot sapling", plant.GetHoverText());
        }

        [Fact]
        public void OffSwitch_LeavesTheGameAlone()
        {
            var w = Play.Start();
            w.Place("Dorvovik_Plant_Raspberry", 0f, 0f);
            // The switch is turned off after planting, so even a bush the plug-in planted falls
            // back to the game's rules.
            SmartFarmPlugin.ModAktif.Value = false;

            // The game's own 30-minute respawn, text and picking.
            w.Net.PassTime(1801);
            // 1801 s is past the game's 1800 s respawn, so the bush is ready and shows the game's
            // own text.
            Assert.Equal("Raspberry\n[E] Pick", Play.At(0f, 0f).GetHoverText());
            Assert.True(w.Interact(0f, 0f, shift: true));
            // Shift does not widen the pick, and the berry drops to the ground as the game's own
            // picking does.
            Assert.Equal((19, 1), (w.Count("Raspberry"), Play.Ground()));

            // The grid is ignored, so only the one sapling is planted, and it shows no progress
            // text.
            w.Place("sapling_carrot", 10f, 0f, shift: true);
            Assert.Equal("Carrot sapling", Play.Live<Plant>().Single().GetHoverText());
            Input.SetKey(KeyCode.LeftShift, true);
            MonoBehaviour.RunFrame();
            Input.SetKey(KeyCode.LeftShift, false);
            Assert.Empty(Markers());
        }

        /// <summary>
        /// Finds the preview markers by name among live renderers; the caller runs a frame before
        /// reading them.
        /// </summary>
        private static Renderer[] Markers() => Play.Live<Renderer>().Where(r => r.name == "Dorvovik_FarmGridMarker").ToArray();

        /// <summary>
        /// Checks the sprout pose: the part hidden when picked stays active, and its x scale and
        /// local height match the stage.
        /// </summary>
        private static void AssertSprout(Pickable pickable, float scale, float y)
        {
            Assert.True(pickable.m_hideWhenPicked.activeSelf);
            Assert.Equal((scale, y), (pickable.m_hideWhenPicked.transform.localScale.x, pickable.m_hideWhenPicked.transform.localPosition.y));
        }
    }
}
