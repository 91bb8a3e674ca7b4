/*
 * Adds grid planting, area harvesting and plantable wild plants as a BepInEx plugin built on
 * Harmony patches. When the scene or the local player loads, it clones wild pickable prefabs into
 * a hidden pool and adds the clones to the cultivator's piece table and to the scene's prefab
 * registries. The Pickable patches treat those clones as regrowing field plants, found by a name
 * prefix or a ZDO flag: Awake starts them picked, UpdateRespawn regrows them after the configured
 * minutes, and Interact yields several items or, with Left Shift, sweeps a radius. While Left
 * Shift is held, Update previews a square of markers and the PlacePiece postfix fills that same
 * square with copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObteLin
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("com.dorvovik.core")]
    public class SmartFarmPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.dorvovik.smartfarm";
        public const string ModName = "ObteLin";
        public const string ModVersion = "1.4.0";

        /// <summary>
        /// Config entries are bound in Awake and read live by the static patches, so none of those
        /// patches may run before the plugin's Awake.
        /// </summary>
        public static ConfigEntry<bool> ModAktif;
        public static ConfigEntry<bool> YabaniBitkiEkimiAktif;
        public static ConfigEntry<int> IzgaraBoyutu;
        public static ConfigEntry<int> HasatMenzili;
        public static ConfigEntry<int> HasatMiktari;
        public static ConfigEntry<int> YetismeSuresiDakika;

        /// <summary>
        /// Inactive, hidden holder for the cloned plant prefabs, so the clones stay templates and
        /// do not appear as live objects in the world.
        /// </summary>
        private static GameObject prefabHavuzu;
        /// <summary>
        /// Maps an item name, used as the plant's cost and icon, to the game prefab name that gets
        /// cloned. A pair is skipped at load whenever either side cannot be found.
        /// </summary>
        private static readonly Dictionary<string, string> YabaniBitkiHaritasi = new Dictionary<string, string>
        {
            { "Raspberry", "RaspberryBush" },
            { "Blueberries", "BlueberryBush" },
            { "Cloudberry", "CloudberryBush" },
            { "Mushroom", "Pickable_Mushroom" },
            { "MushroomYellow", "Pickable_Mushroom_yellow" },
            { "MushroomBlue", "Pickable_Mushroom_blue" },
            { "Dandelion", "Pickable_Dandelion" },
            { "Thistle", "Pickable_Thistle" },
            { "MushroomJotunPuffs", "Pickable_Mushroom_JotunPuffs" },
            { "MushroomMagecap", "Pickable_Mushroom_Magecap" },
            { "SmokePuff", "Pickable_SmokePuff" },
            { "Fiddleheadfern", "Pickable_Fiddlehead" },
            { "Carrot", "Pickable_Carrot" },
            { "Turnip", "Pickable_Turnip" },
            { "Onion", "Pickable_Onion" }
        };

        /// <summary>
        /// Cache of built clones keyed by their custom name, so repeated loads reuse one clone per
        /// item instead of instantiating a new one each time.
        /// </summary>
        private static readonly Dictionary<string, GameObject> olusturulanPrefablar = new Dictionary<string, GameObject>();
        /// <summary>
        /// Re-entry guards: each one is set only while a grid placement or an area harvest is
        /// running.
        /// </summary>
        private static bool topluEkimCalisiyor = false;
        private static bool topluHasatCalisiyor = false;
        /// <summary>
        /// Pool of grid-preview cubes, grown or shrunk to exactly size × size entries by
        /// SablonuGoster.
        /// </summary>
        private static readonly List<GameObject> sablonNoktalari = new List<GameObject>();
        private static Material sablonMateryal;

        private void Awake()
        {
            // Only IzgaraBoyutu is clamped in code (2 to 10). HasatMenzili and HasatMiktari are
            // used exactly as stored; the ranges passed to AyarEkle below are not enforced by
            // anything in this class.
            ModAktif = Config.Bind("Genel", "ModAktif", true, "Izgara ekim, toplu hasat ve yabani bitki ekimini acar");
            YabaniBitkiEkimiAktif = Config.Bind("Genel", "YabaniBitkiEkimiAktif", true, "Ahududu, yaban mersini, mantar vb. bitkilerin ekilmesini saglar");
            IzgaraBoyutu = Config.Bind("Ayarlar", "IzgaraBoyutu", 5, "Toplu ekim izgara boyutu (2 = 2x2 ... 10 = 10x10)");
            HasatMenzili = Config.Bind("Ayarlar", "HasatMenzili", 8, "Sol Shift + E ile toplu hasat yaricapi (3m - 20m)");
            HasatMiktari = Config.Bind("Ayarlar", "HasatMiktari", 3, "Ekilen yabani bitkilerden tek hasatta alinacak urun adedi (1 - 10)");
            YetismeSuresiDakika = Config.Bind("Ayarlar", "YetismeSuresiDakika", 45, "Ekilen yabani bitkilerin yetisme ve yenilenme suresi (dakika)");

            Dorvovik_Core.CorePlugin.AyarEkle("Akilli Ciftlik", "Mod Aktif", "Izgara ekim ve toplu hasat sistemini acar.", ModAktif);
            Dorvovik_Core.CorePlugin.AyarEkle("Akilli Ciftlik", "Yabani Bitki Ekimi", "Ahududu, yaban mersini, mantar vb. bitkileri ekmeyi acar.", YabaniBitkiEkimiAktif);
            Dorvovik_Core.CorePlugin.AyarEkle("Akilli Ciftlik", "Izgara Boyutu (2x2 - 10x10)", "Sol Shift ile toplu ekim boyutu (2 ile 10 arasi).", IzgaraBoyutu, 2, 10);
            Dorvovik_Core.CorePlugin.AyarEkle("Akilli Ciftlik", "Toplu Hasat Menzili (m)", "Sol Shift + E ile hasat edilecek alan yaricapi.", HasatMenzili, 3, 20);
            Dorvovik_Core.CorePlugin.AyarEkle("Akilli Ciftlik", "Hasat Miktari", "1 ekilen yabani bitkiden kac adet hasat edilecegi.", HasatMiktari, 1, 10);
            // Patches only the attributed static methods declared in this class.
            new Harmony(ModGUID).PatchAll(typeof(SmartFarmPlugin));
        }

        /// <summary>
        /// Runs after each ZNetScene.Awake so the clones are re-registered in the new scene's
        /// prefab lists.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void SahneAcilisindaTarifEkle()
        {
            if (!ModAktif.Value || !YabaniBitkiEkimiAktif.Value) return;
            YabaniBitkiTarifleriniYukle();
        }

        /// <summary>
        /// Second registration point: ObjectDB may not be ready when the scene wakes, so the load
        /// is repeated once the local player exists, and the player's known-recipe list is rebuilt
        /// through reflection so the new pieces can show up.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
        [HarmonyPostfix]
        private static void OyuncuYukleninceTarifEkle(Player __instance)
        {
            if (!ModAktif.Value || !YabaniBitkiEkimiAktif.Value) return;
            YabaniBitkiTarifleriniYukle();
            if (__instance != null)
            {
                Traverse.Create(__instance).Method("UpdateKnownRecipesList").GetValue();
            }
        }

        /// <summary>
        /// Safe to call more than once: the clone cache and the Contains checks keep each clone in
        /// each list only once.
        /// </summary>
        private static void YabaniBitkiTarifleriniYukle()
        {
            if (ObjectDB.instance == null || ZNetScene.instance == null) return;
            GameObject cultivator = ObjectDB.instance.GetItemPrefab("Cultivator");
            if (cultivator == null) return;

            ItemDrop itemDrop = cultivator.GetComponent<ItemDrop>();
            PieceTable table = itemDrop?.m_itemData?.m_shared?.m_buildPieces;
            if (table == null) return;

            // Baska modlar piece tablosunu bozduysa null prefab HashSet resetine yol acmasin diye once temizliyoruz.
            table.m_pieces.RemoveAll(p => p == null);

            // A child of an inactive parent is inactive in the hierarchy, so the clones
            // instantiated under it do not run Awake or their game behaviour.
            if (prefabHavuzu == null)
            {
                prefabHavuzu = new GameObject("ObteLin_PrefabPool");
                prefabHavuzu.SetActive(false);
                prefabHavuzu.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(prefabHavuzu);
            }

            // New plant pieces borrow the category of the first existing cultivator piece, so they
            // appear on the same build tab; Misc is used only when the table is empty.
            Piece orijinalPieceRehberi = table.m_pieces.FirstOrDefault(p => p != null)?.GetComponent<Piece>();
            Piece.PieceCategory bitkiKategorisi = orijinalPieceRehberi != null ? orijinalPieceRehberi.m_category : Piece.PieceCategory.Misc;

            // The private name-hash registry is read through reflection; the clone is written into
            // it below so the network can spawn it by its custom name.
            var namedPrefabs = Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();

            foreach (var map in YabaniBitkiHaritasi)
            {
                string itemAdi = map.Key;
                string prefabAdi = map.Value;

                string ozelPrefabAdi = "Dorvovik_Plant_" + itemAdi;
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemAdi);
                GameObject orijinalBitkiPrefab = ZNetScene.instance.GetPrefab(prefabAdi);

                if (itemPrefab == null || orijinalBitkiPrefab == null) continue;

                // A cached entry that Unity has since destroyed compares equal to null, so it is
                // rebuilt here.
                if (!olusturulanPrefablar.TryGetValue(ozelPrefabAdi, out GameObject plantPrefab) || plantPrefab == null)
                {
                    plantPrefab = UnityEngine.Object.Instantiate(orijinalBitkiPrefab, prefabHavuzu.transform);
                    plantPrefab.name = ozelPrefabAdi;
                    plantPrefab.hideFlags = HideFlags.HideAndDontSave;

                    ItemDrop itemDropKaynak = itemPrefab.GetComponent<ItemDrop>();
                    Piece plantPiece = plantPrefab.GetComponent<Piece>();

                    if (plantPiece == null) plantPiece = plantPrefab.AddComponent<Piece>();

                    plantPiece.m_enabled = true;
                    plantPiece.m_name = itemDropKaynak.m_itemData.m_shared.m_name;
                    // The description is filled in once when the clone is built; later config
                    // changes are not shown in it until a new clone is made.
                    plantPiece.m_description = $"{YetismeSuresiDakika.Value} dk icinde yetisir. Her hasatta {HasatMiktari.Value} adet verir ve tekrar buyur.";
                    plantPiece.m_icon = itemDropKaynak.m_itemData.m_shared.m_icons.FirstOrDefault();
                    plantPiece.m_category = bitkiKategorisi;
                    plantPiece.m_cultivatedGroundOnly = false;
                    plantPiece.m_groundOnly = true;
                    plantPiece.m_canRotate = true;
                    // Costs one unit of the source item, and that unit is recovered when the piece
                    // is removed.
                    plantPiece.m_resources = new Piece.Requirement[] { new Piece.Requirement { m_resItem = itemDropKaynak, m_amount = 1, m_recover = true } };

                    olusturulanPrefablar[ozelPrefabAdi] = plantPrefab;
                }

                if (!ZNetScene.instance.m_prefabs.Contains(plantPrefab)) ZNetScene.instance.m_prefabs.Add(plantPrefab);
                // The key is the stable hash of the custom name, the same kind of key the game
                // uses to find prefabs by name.
                if (namedPrefabs != null) namedPrefabs[StringExtensionMethods.GetStableHashCode(ozelPrefabAdi)] = plantPrefab;
                if (!table.m_pieces.Contains(plantPrefab)) table.m_pieces.Add(plantPrefab);
            }
        }

        /// <summary>
        /// Marks a pickable as a field plant on every wake-up. The name check catches fresh
        /// placements (Unity clone names keep the prefix), and the ZDO flag carries the mark
        /// forward for loaded or remote copies.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "Awake")]
        [HarmonyPostfix]
        private static void OzelBitkiBaslangic(Pickable __instance)
        {
            if (!ModAktif.Value || __instance == null || ZNet.instance == null) return;
            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid()) return;

            bool ozelMi = __instance.name.StartsWith("Dorvovik_Plant_") || nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false);
            if (!ozelMi) return;

            nView.GetZDO().Set("Dorvovik_TarlaBitkisi", true);

            // -1 means no planting time has been stored yet, so this runs only on the first wake
            // after planting: the plant starts picked with its visuals hidden and the growth timer
            // begins now.
            if (nView.GetZDO().GetFloat("Dorvovik_EkimSaniye", -1f) == -1f)
            {
                nView.ClaimOwnership();
                nView.GetZDO().Set("Dorvovik_EkimSaniye", (float)ZNet.instance.GetTimeSeconds());
                nView.GetZDO().Set("picked", true);
                if (__instance.m_hideWhenPicked != null) __instance.m_hideWhenPicked.SetActive(false);
            }
        }

        /// <summary>
        /// For field plants this replaces the game's respawn logic entirely: returning false skips
        /// the original method, and ordinary pickables return true and keep the game's behaviour.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
        [HarmonyPrefix]
        private static bool OzelBitkiBuyumeKontrol(Pickable __instance)
        {
            if (!ModAktif.Value || __instance == null || ZNet.instance == null) return true;
            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid()) return true;
            if (!nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false)) return true;

            bool toplanmisMi = nView.GetZDO().GetBool("picked", false);
            // An unpicked plant is already ripe, so there is nothing to update.
            if (!toplanmisMi) return false;

            float ekimSaniye = nView.GetZDO().GetFloat("Dorvovik_EkimSaniye", -1f);
            if (ekimSaniye == -1f) return false;

            // Example: with 45 minutes configured, gereken is 2700 s, so a plant picked at time
            // 1000 becomes ripe again once network time reaches 3700.
            double gecenZaman = ZNet.instance.GetTimeSeconds() - ekimSaniye;
            double gereken = YetismeSuresiDakika.Value * 60.0;

            if (gecenZaman >= gereken)
            {
                nView.ClaimOwnership();
                nView.GetZDO().Set("picked", false);
                if (__instance.m_hideWhenPicked != null) __instance.m_hideWhenPicked.SetActive(true);
            }

            return false;
        }

        [HarmonyPatch(typeof(Pickable), "Interact")]
        [HarmonyPrefix]
        private static bool OzelBitkiHasat(Pickable __instance, Humanoid character, bool repeat, ref bool __result)
        {
            // Left Shift without repeat turns any pickable into an area harvest. The flag stops
            // the harvest from recursing, because TopluHasatYap calls Interact on each plant, and
            // those calls then fall through to the single-plant path.
            if (!ModAktif.Value || __instance == null || character == null) return true;

            if (!topluHasatCalisiyor && Input.GetKey(KeyCode.LeftShift) && !repeat)
            {
                topluHasatCalisiyor = true;
                try { TopluHasatYap(character, __instance.transform.position); } finally { topluHasatCalisiyor = false; }
                __result = true;
                return false;
            }

            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid() || !nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false)) return true;

            bool toplanmisMi = nView.GetZDO().GetBool("picked", false);
            // Interacting with a plant that is still growing does nothing and reports failure, so
            // the game's own pick logic never runs on it.
            if (toplanmisMi) { __result = false; return false; }

            nView.ClaimOwnership();
            int hasatMiktar = HasatMiktari.Value;

            if (__instance.m_itemPrefab != null)
            {
                // Each of the hasatMiktar drops is spawned near the plant. It is moved into the
                // inventory only when the player can hold it; otherwise the drop stays on the
                // ground.
                for (int i = 0; i < hasatMiktar; i++)
                {
                    Vector3 dropPos = __instance.transform.position + Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.25f;
                    GameObject drop = UnityEngine.Object.Instantiate(__instance.m_itemPrefab, dropPos, Quaternion.identity);
                    ItemDrop itemDrop = drop.GetComponent<ItemDrop>();

                    if (itemDrop != null && character is Player oyuncu && oyuncu.GetInventory().CanAddItem(itemDrop.m_itemData))
                    {
                        oyuncu.GetInventory().AddItem(itemDrop.m_itemData);
                        ZNetScene.instance.Destroy(drop);
                    }
                }
            }

            nView.GetZDO().Set("picked", true);
            // Setting the planting time to now restarts the regrowth timer that UpdateRespawn
            // checks.
            nView.GetZDO().Set("Dorvovik_EkimSaniye", (float)ZNet.instance.GetTimeSeconds());
            if (__instance.m_hideWhenPicked != null) __instance.m_hideWhenPicked.SetActive(false);
            __instance.m_pickEffector?.Create(__instance.transform.position, Quaternion.identity);
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        [HarmonyPostfix]
        private static void OzelBitkiEtiket(Pickable __instance, ref string __result)
        {
            if (!ModAktif.Value || __instance == null || ZNet.instance == null) return;
            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid()) return;

            if (nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false))
            {
                bool toplanmisMi = nView.GetZDO().GetBool("picked", false);
                string displayName = __instance.GetHoverName();

                if (!toplanmisMi)
                {
                    __result = $"{displayName} (Hasada Hazir - {HasatMiktari.Value}x)\n[E] Topla  |  [Sol Shift + E] Toplu Hasat";
                }
                else
                {
                    // Falls back to 0 rather than -1 when no time is stored; that only affects the
                    // progress shown, not growth.
                    float ekimSaniye = nView.GetZDO().GetFloat("Dorvovik_EkimSaniye", 0f);
                    double gecen = ZNet.instance.GetTimeSeconds() - ekimSaniye;
                    double gereken = YetismeSuresiDakika.Value * 60.0;
                    // Example: gereken 2700 s and gecen 1000 s give 37% and 1700 s left, shown as
                    // 28:20.
                    float yuzde = Mathf.Clamp01((float)(gecen / gereken)) * 100f;
                    int kalanSaniye = Mathf.Max(0, Mathf.CeilToInt((float)(gereken - gecen)));
                    int dakika = kalanSaniye / 60;
                    int saniye = kalanSaniye % 60;
                    __result = $"{displayName}\nYetisme Durumu: %{Mathf.FloorToInt(yuzde)} (Kalan Sure: {dakika:00}:{saniye:00})";
                }
            }
            else
            {
                // Ordinary pickables keep the game's text and only get the area-harvest hint
                // appended.
                __result = __result + "\n[Sol Shift + E] Alandaki Tum Ekinleri Topla";
            }
        }

        [HarmonyPatch(typeof(Plant), "GetHoverText")]
        [HarmonyPostfix]
        private static void NormalFidanEtiket(Plant __instance, ref string __result)
        {
            if (!ModAktif.Value || __instance == null) return;

            // Reads the plant's private elapsed-time method through reflection; the percentage and
            // the mm:ss countdown work the same way as for field plants.
            double gecenZaman = Traverse.Create(__instance).Method("TimeSincePlanted").GetValue<double>();
            float gerekenSure = __instance.m_growTime;

            // Skipping a zero grow time avoids dividing by zero.
            if (gerekenSure > 0)
            {
                float yuzde = Mathf.Clamp01((float)(gecenZaman / gerekenSure)) * 100f;
                int kalanSaniye = Mathf.Max(0, Mathf.CeilToInt(gerekenSure - (float)gecenZaman));
                int dakika = kalanSaniye / 60;
                int saniye = kalanSaniye % 60;
                __result = __result + $"\nYetisme Durumu: %{Mathf.FloorToInt(yuzde)} (Kalan Sure: {dakika:00}:{saniye:00})";
            }
        }

        /// <summary>
        /// Shows the grid preview only while Left Shift is held and the active placement ghost is a
        /// game Plant or one of the custom plant pieces; in every other case the markers are
        /// hidden.
        /// </summary>
        private void Update()
        {
            if (!ModAktif.Value || Player.m_localPlayer == null || !Input.GetKey(KeyCode.LeftShift))
            {
                SablonuGizle();
                return;
            }

            GameObject ghost = Traverse.Create(Player.m_localPlayer).Field("m_placementGhost").GetValue<GameObject>();
            if (ghost == null || !ghost.activeSelf)
            {
                SablonuGizle();
                return;
            }

            Piece piece = ghost.GetComponent<Piece>();
            if (piece == null)
            {
                SablonuGizle();
                return;
            }

            Plant fidan = piece.GetComponent<Plant>();
            bool bizim = piece.name.StartsWith("Dorvovik_Plant_");
            if (fidan == null && !bizim)
            {
                SablonuGizle();
                return;
            }

            SablonuGoster(ghost.transform.position, ghost.transform.rotation, fidan, piece);
        }

        private static void SablonuGoster(Vector3 merkez, Quaternion rotasyon, Plant fidan, Piece piece)
        {
            // Clamped the same way as in IzgaraTopluEkim, so the preview and the real placement
            // always cover the same square.
            int boyut = Mathf.Clamp(IzgaraBoyutu.Value, 2, 10);
            int adet = boyut * boyut;

            if (sablonMateryal == null)
            {
                sablonMateryal = new Material(Shader.Find("Sprites/Default"));
                sablonMateryal.color = new Color(0.20f, 0.95f, 0.35f, 0.75f);
            }

            // Trims from the end or adds cubes until the pool holds exactly boyut² markers.
            // Markers have their collider removed, so they cannot block placement or raycasts.
            while (sablonNoktalari.Count != adet)
            {
                if (sablonNoktalari.Count > adet)
                {
                    int son = sablonNoktalari.Count - 1;
                    if (sablonNoktalari[son] != null) UnityEngine.Object.Destroy(sablonNoktalari[son]);
                    sablonNoktalari.RemoveAt(son);
                }
                else
                {
                    GameObject nokta = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    nokta.name = "Dorvovik_FarmGridMarker";
                    UnityEngine.Object.Destroy(nokta.GetComponent<Collider>());
                    nokta.transform.localScale = new Vector3(0.32f, 0.03f, 0.32f);
                    nokta.GetComponent<Renderer>().material = sablonMateryal;
                    UnityEngine.Object.DontDestroyOnLoad(nokta);
                    sablonNoktalari.Add(nokta);
                }
            }

            // Spacing is a little over twice the plant's grow radius, with 0.85 m as the lower
            // bound; custom plants have no Plant component and use a fixed 1.15 m. Example:
            // growRadius 0.5 gives max(0.85, 1.025) = 1.025 m.
            float adim = fidan != null ? Mathf.Max(0.85f, fidan.m_growRadius * 2.05f) : 1.15f;
            // Centres the square on the ghost. For boyut 5 this is -2, so the offsets run from -2
            // to 2 steps and the middle cell sits on the ghost itself.
            float baslangic = -((boyut - 1) * 0.5f);
            int index = 0;

            // Iterates x then y with one running index, which matches both the marker pool order
            // and the order IzgaraTopluEkim places pieces in.
            for (int x = 0; x != boyut; x++)
            {
                for (int y = 0; y != boyut; y++)
                {
                    GameObject nokta = sablonNoktalari[index++];
                    float offsetX = (baslangic + x) * adim;
                    float offsetZ = (baslangic + y) * adim;
                    Vector3 worldOffset = rotasyon * new Vector3(offsetX, 0f, offsetZ);
                    Vector3 pos = merkez + worldOffset;

                    float zemin;
                    // The small lift keeps the marker from sinking into or flickering against the
                    // ground.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out zemin)) pos.y = zemin + 0.04f;
                    bool uygun = true;
                    // A marker turns red only when the piece needs cultivated ground and the
                    // terrain at that spot is not cultivated; occupied spots are not checked here.
                    if (piece.m_cultivatedGroundOnly && Heightmap.FindHeightmap(pos) != null && !Heightmap.FindHeightmap(pos).IsCultivated(pos)) uygun = false;

                    nokta.SetActive(true);
                    nokta.transform.position = pos;
                    // Reading Renderer.material gives each marker its own material instance, so
                    // the colours can differ per cell even though every marker starts from the
                    // shared material.
                    nokta.GetComponent<Renderer>().material.color = uygun ? new Color(0.20f, 0.95f, 0.35f, 0.80f) : new Color(0.95f, 0.20f, 0.20f, 0.70f);
                }
            }
        }

        /// <summary>
        /// Markers are only deactivated, never destroyed, so showing the grid again reuses the
        /// pool.
        /// </summary>
        private static void SablonuGizle()
        {
            for (int i = 0; i != sablonNoktalari.Count; i++)
            {
                if (sablonNoktalari[i] != null && sablonNoktalari[i].activeSelf) sablonNoktalari[i].SetActive(false);
            }
        }

        /// <summary>
        /// Runs after the game has placed the centre piece; while Left Shift is held it fills the
        /// rest of the square around it.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        private static void IzgaraTopluEkim(Player __instance, Piece piece)
        {
            if (!ModAktif.Value || topluEkimCalisiyor || __instance != Player.m_localPlayer || piece == null) return;
            if (!Input.GetKey(KeyCode.LeftShift)) return;
            Plant fidan = piece.GetComponent<Plant>();
            bool bizim = piece.name.StartsWith("Dorvovik_Plant_");
            if (fidan == null && !bizim) return;

            GameObject ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
            if (ghost == null) return;

            Vector3 merkez = ghost.transform.position;
            Quaternion rotasyon = ghost.transform.rotation;
            int boyut = Mathf.Clamp(IzgaraBoyutu.Value, 2, 10);
            float adim = fidan != null ? Mathf.Max(0.85f, fidan.m_growRadius * 2.05f) : 1.15f;
            float baslangic = -((boyut - 1) * 0.5f);

            topluEkimCalisiyor = true;
            try
            {
                for (int x = 0; x != boyut; x++)
                {
                    for (int y = 0; y != boyut; y++)
                    {
                        float offsetX = (baslangic + x) * adim;
                        float offsetZ = (baslangic + y) * adim;
                        // Skips the zero-offset cell because the game has already placed a piece
                        // there. This happens only for odd sizes; for even sizes no cell sits at
                        // zero, so every cell gets a new piece.
                        if (offsetX == 0f && offsetZ == 0f) continue;

                        // Stops the whole grid, not just this cell, once the player can no longer
                        // afford another piece; the finally block still clears the guard.
                        if (!__instance.NoCostCheat() && !__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return;

                        Vector3 yerel = rotasyon * new Vector3(offsetX, 0f, offsetZ);
                        Vector3 pos = merkez + yerel;

                        float zemin;
                        if (ZoneSystem.instance.GetGroundHeight(pos, out zemin)) pos.y = zemin;
                        if (piece.m_cultivatedGroundOnly && !Heightmap.FindHeightmap(pos).IsCultivated(pos)) continue;
                        // Skips a cell when any collider within 45% of the spacing belongs to an
                        // existing Plant or Pickable, so running the same grid twice does not
                        // stack plants.
                        if (Physics.OverlapSphere(pos, adim * 0.45f).Any(c => c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Pickable>() != null)) continue;

                        GameObject obj = UnityEngine.Object.Instantiate(piece.gameObject, pos, rotasyon);
                        ZNetView z = obj.GetComponent<ZNetView>();
                        // Records the placer as creator, as the game does for pieces it places
                        // normally.
                        if (z != null && z.IsValid()) z.GetZDO().Set("creator", __instance.GetPlayerID());
                        // Charges the piece's full cost once for every extra piece placed, unless
                        // the no-cost cheat is on.
                        if (!__instance.NoCostCheat()) __instance.ConsumeResources(piece.m_resources, 0);
                    }
                }
            }
            finally
            {
                topluEkimCalisiyor = false;
            }
        }

        /// <summary>
        /// Scans every Pickable in the loaded scene, keeps those within HasatMenzili metres of the
        /// one interacted with, and harvests each unpicked one through its own Interact, so field
        /// plants and ordinary pickables are both handled by their usual path.
        /// </summary>
        private static void TopluHasatYap(Humanoid karakter, Vector3 merkez)
        {
            float yaricap = HasatMenzili.Value;
            Pickable[] topluBitkiler = UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None);
            foreach (Pickable bitki in topluBitkiler)
            {
                if (bitki == null) continue;
                if (Vector3.Distance(merkez, bitki.transform.position) > yaricap) continue;
                ZNetView nView = bitki.GetComponent<ZNetView>();
                if (nView == null || !nView.IsValid()) continue;
                if (!nView.GetZDO().GetBool("picked", false)) bitki.Interact(karakter, false, false);
            }
        }
    }
}
