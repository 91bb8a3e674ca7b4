/*
 * Lets wild plants (berry bushes, mushrooms, flowers and wild vegetables) be planted as regrowing
 * crops, plants in a square grid, adds area harvesting and shows growth progress, all through
 * Harmony patches on the game's types. On scene and player load it clones each wild plant prefab
 * into a hidden piece named with the "Dorvovik_Plant_" prefix that costs one of its seed item, and
 * registers it with the network scene and the cultivator's piece table. When such a piece or any Plant piece is placed, the PlacePiece postfix
 * spawns plants at the centre and, with Left Shift held, across a rotated grid that Update
 * previews with marker cubes every frame. Bushes planted this way carry a flag and a plant time in
 * their ZDO. The Pickable patches read these to regrow the bush after the configured minutes,
 * yield the configured item count and show a countdown. Two static flags keep the placement and
 * harvest patches from re-entering themselves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using System.Linq;
using System.Reflection;

namespace ObteLin
{
    /// <summary>
    /// ModGUID is also used as the Harmony instance id.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("com.dorvovik.core", BepInDependency.DependencyFlags.HardDependency)]
    public class SmartFarmPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.dorvovik.smartfarm";
        public const string ModName = "ObteLin";
        public const string ModVersion = "5.0.0";

        // Yapilandirma Degiskenleri
        public static ConfigEntry<bool> ModAktif;
        /// <summary>
        /// Checked only before registering the cloned pieces; planting, regrowth and harvest of
        /// bushes already in the world depend on ModAktif alone.
        /// </summary>
        public static ConfigEntry<bool> YabaniBitkiEkimiAktif; 
        /// <summary>
        /// Clamped to 2..10 wherever it is read, so an out-of-range config value still gives a grid
        /// of at least 2x2.
        /// </summary>
        public static ConfigEntry<int> IzgaraBoyutu; 
        /// <summary>
        /// Radius in metres around the pickable the player interacts with while holding Shift.
        /// </summary>
        public static ConfigEntry<int> HasatMenzili; 
        /// <summary>
        /// Number of item spawns per harvest of a planted bush; zero or less yields nothing but
        /// still restarts the regrowth timer.
        /// </summary>
        public static ConfigEntry<int> HasatMiktari; 
        /// <summary>
        /// Minutes, turned into seconds by multiplying by 60. It is also baked into the piece
        /// description when the clone is first made, and it is the only entry not registered with
        /// the core settings menu.
        /// </summary>
        public static ConfigEntry<int> YetismeSuresiDakika; 

        /// <summary>
        /// Keys are seed item prefab names and values are wild plant prefab names in ZNetScene; the key
        /// forms the clone name suffix and is used again to find the plant when planting.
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
        /// Inactive, hidden parent for the clones, so clones instantiated under it stay inactive in
        /// the world and survive scene loads.
        /// </summary>
        private static GameObject prefabHavuzu;
        /// <summary>
        /// Caches clones by name so later loads reuse the same object; an entry holding a destroyed
        /// object is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, GameObject> olusturulanPrefablar = new Dictionary<string, GameObject>();

        // IZGARA SABLONU
        private static Material sablonMateryal;
        /// <summary>
        /// Reused marker cubes, resized to size squared whenever the preview is shown.
        /// </summary>
        private static readonly List<GameObject> sablonNoktalari = new List<GameObject>();

        // Ekim ve hasat dongulerini durduran ozel zırhlar
        private static bool topluEkimCalisiyor = false;
        /// <summary>
        /// True during an area harvest, which calls Pickable.Interact and so re-enters
        /// OzelBitkiHasat; without it, a held Shift would start a new area harvest for each
        /// pickable reached.
        /// </summary>
        private static bool topluHasatCalisiyor = false;

        /// <summary>
        /// Binds six config entries, passes five of them to the core settings menu with their
        /// ranges, then applies the patches.
        /// </summary>
        private void Awake()
        {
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

            Harmony harmony = new Harmony(ModGUID);
            // PatchAll with a type applies only the patch methods declared in this class.
            harmony.PatchAll(typeof(SmartFarmPlugin));
        }

        // ==========================================
        // SAHNE ACILISINDA TARIFLERI EKLEME
        // ==========================================
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void SahneAcilisindaTarifEkle()
        {
            // Clones are only registered when both the mod and wild planting are on.
            if (!ModAktif.Value || !YabaniBitkiEkimiAktif.Value) return;
            YabaniBitkiTarifleriniYukle();
        }

        // ==========================================
        // OYUNCU DUNYAYA GIRINCE TEKRAR YUKLE VE KUR
        // ==========================================
        [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
        [HarmonyPostfix]
        private static void OyuncuYukleninceTarifEkle(Player __instance)
        {
            if (!ModAktif.Value || !YabaniBitkiEkimiAktif.Value) return;
            YabaniBitkiTarifleriniYukle();

            if (__instance != null)
            {
                // Invoked by name through Traverse after the pieces are added, to refresh the
                // local player's known recipe list.
                Traverse.Create(__instance).Method("UpdateKnownRecipesList").GetValue();
            }
        }

        // ==========================================
        // YABANI BITKI TARIFLERINI YUKLER
        // ==========================================
        private static void YabaniBitkiTarifleriniYukle()
        {
            // Called from both the ZNetScene and SetLocalPlayer hooks; returns early when either
            // singleton does not exist yet.
            if (ObjectDB.instance == null || ZNetScene.instance == null) return;

            GameObject cultivatorGO = ObjectDB.instance.GetItemPrefab("Cultivator");
            if (cultivatorGO == null) return;

            // Any missing link in the null-conditional chain leaves pieceTable null and ends the
            // method.
            PieceTable pieceTable = cultivatorGO.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (pieceTable == null) return;

            // TargetException hatasini onlemek icin 'Sinkirilmis/Null' bellek nesnelerini kontrol et
            pieceTable.m_pieces.RemoveAll(p => p == null);

            // The pool is created once and kept across scenes.
            if (prefabHavuzu == null)
            {
                prefabHavuzu = new GameObject("ObteLin_PrefabPool");
                prefabHavuzu.SetActive(false);
                prefabHavuzu.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(prefabHavuzu);
            }

            // The clones take the category of the first non-null piece so they share its menu tab;
            // Misc is used when that piece has no Piece component.
            Piece referansPiece = pieceTable.m_pieces.FirstOrDefault(p => p != null)?.GetComponent<Piece>();
            Piece.PieceCategory kategori = referansPiece ? referansPiece.m_category : Piece.PieceCategory.Misc;

            // Name-hash lookup dictionary read through Traverse; if it comes back null, only
            // m_prefabs gets the clone.
            Dictionary<int, GameObject> zNetSceneIcSozluk = Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();

            foreach (KeyValuePair<string, string> eslesme in YabaniBitkiHaritasi)
            {
                string tohumInternalName = eslesme.Key;
                string bitkiInternalName = eslesme.Value;
                // Every other patch recognises these plants by this prefix through StartsWith.
                string sahteBitkiAdi = "Dorvovik_Plant_" + tohumInternalName;

                GameObject tohumGO = ObjectDB.instance.GetItemPrefab(tohumInternalName);
                GameObject gercekBitkiGO = ZNetScene.instance.GetPrefab(bitkiInternalName);
                // A pair whose seed or bush prefab is not loaded is skipped.
                if (tohumGO == null || gercekBitkiGO == null) continue;

                GameObject fakePlantGO;
                // Unity's overloaded == makes a destroyed cached clone compare equal to null, so
                // it is rebuilt too.
                if (!olusturulanPrefablar.TryGetValue(sahteBitkiAdi, out fakePlantGO) || fakePlantGO == null)
                {
                    // Instantiated under the inactive pool, so the clone itself does not come
                    // alive in the world.
                    fakePlantGO = UnityEngine.Object.Instantiate(gercekBitkiGO, prefabHavuzu.transform);
                    fakePlantGO.name = sahteBitkiAdi;
                    fakePlantGO.hideFlags = HideFlags.HideAndDontSave;

                    ItemDrop tohumItemDrop = tohumGO.GetComponent<ItemDrop>();
                    Piece fakePiece = fakePlantGO.GetComponent<Piece>();
                    if (fakePiece == null) fakePiece = fakePlantGO.AddComponent<Piece>();

                    fakePiece.m_enabled = true;
                    // The piece shows the seed's display name and its first icon.
                    fakePiece.m_name = tohumItemDrop.m_itemData.m_shared.m_name;
                    // Built only once per clone, so later config changes do not change this text.
                    fakePiece.m_description = $"{YetismeSuresiDakika.Value} dk icinde yetisir. Her hasatta {HasatMiktari.Value} adet verir ve tekrar buyur.";
                    fakePiece.m_icon = tohumItemDrop.m_itemData.m_shared.m_icons.FirstOrDefault();
                    fakePiece.m_category = kategori;

                    // Placeable on any terrain, not just cultivated soil.
                    fakePiece.m_cultivatedGroundOnly = false; 
                    fakePiece.m_groundOnly = true;            
                    fakePiece.m_canRotate = true;             
                    // Costs one seed, which is given back when the piece is removed.
                    fakePiece.m_resources = new Piece.Requirement[] { new Piece.Requirement { m_resItem = tohumItemDrop, m_amount = 1, m_recover = true } };
                    olusturulanPrefablar[sahteBitkiAdi] = fakePlantGO;
                }

                // The Contains checks keep repeat loads from adding a clone twice to either list;
                // the dictionary assignment just overwrites.
                if (!ZNetScene.instance.m_prefabs.Contains(fakePlantGO)) ZNetScene.instance.m_prefabs.Add(fakePlantGO);
                if (zNetSceneIcSozluk != null) zNetSceneIcSozluk[fakePlantGO.name.GetStableHashCode()] = fakePlantGO;

                if (!pieceTable.m_pieces.Contains(fakePlantGO)) pieceTable.m_pieces.Add(fakePlantGO);
            }
        }

        // ==========================================
        // TOPLU EKİM SİSTEMİ
        // ==========================================
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        private static void IzgaraTopluEkim(Player __instance, Piece piece)
        {
            // Runs only for the local player, and not while a grid placement is already in
            // progress.
            if (!ModAktif.Value || topluEkimCalisiyor || __instance != Player.m_localPlayer || piece == null) return;

            Plant normalFidanTipi = piece.GetComponent<Plant>();
            // Cloned bush pieces have no Plant component and are recognised by name instead.
            bool sahteFidanTipi = piece.name.StartsWith("Dorvovik_Plant_"); 

            if (normalFidanTipi == null && !sahteFidanTipi) return;

            // The ghost is read after the game's placement, and its position and rotation become
            // the grid centre.
            GameObject ghostObj = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
            if (ghostObj == null) return;

            Vector3 merkezPos = ghostObj.transform.position;
            Quaternion merkezRot = ghostObj.transform.rotation;

            // Set before the try so the finally always clears it, including on the early returns
            // below.
            topluEkimCalisiyor = true; 

            try
            {
                // The centre snaps to the ground height where the zone system reports one.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(merkezPos, out float zeminYukseklik)) merkezPos.y = zeminYukseklik;

                // For cloned pieces the centre is replaced by a spawned bush even without Shift,
                // so a single placement also gets the ZDO flag and timer.
                if (sahteFidanTipi) SahteMerkeziDegistir(piece, merkezPos, merkezRot, __instance.GetPlayerID());

                // Without Left Shift only the centre is planted.
                if (!Input.GetKey(KeyCode.LeftShift)) return;

                int boyut = Mathf.Clamp(IzgaraBoyutu.Value, 2, 10);
                // Saplings use 2.05 times their grow radius with a floor of 0.85: a radius of 0.5
                // gives 1.025, and 0.3 gives 0.615, raised to 0.85. Cloned bushes use a fixed
                // 1.15.
                float aralik = normalFidanTipi != null ? Mathf.Max(0.85f, normalFidanTipi.m_growRadius * 2.05f) : 1.15f;
                // Centres the grid on the ghost. With size 5 the offset is -2, giving cell indices
                // -2..2 with one cell on the centre; with size 4 it is -1.5, giving -1.5, -0.5,
                // 0.5 and 1.5, so no cell falls on the centre.
                float baslangicOffset = -((boyut - 1) * 0.5f);

                for (int x = 0; x < boyut; x++)
                {
                    for (int z = 0; z < boyut; z++)
                    {
                        float ilaveX = (baslangicOffset + x) * aralik;
                        float ilaveZ = (baslangicOffset + z) * aralik;
                        // Skips the centre cell, already planted above; only odd sizes have one.
                        if (ilaveX == 0f && ilaveZ == 0f) continue; 

                        // The whole grid stops as soon as the player cannot afford one more plant,
                        // unless the no-cost cheat is on.
                        if (!__instance.NoCostCheat() && !__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return;

                        // Offsets are rotated by the ghost rotation so the grid turns with the
                        // player's aim.
                        Vector3 hedefPos = merkezPos + (merkezRot * new Vector3(ilaveX, 0f, ilaveZ));
                        if (ZoneSystem.instance.GetGroundHeight(hedefPos, out float hedefZemin)) hedefPos.y = hedefZemin;

                        Heightmap hedefHeightmap = Heightmap.FindHeightmap(hedefPos);
                        // Pieces restricted to cultivated ground skip cells that are not tilled or
                        // have no heightmap.
                        if (piece.m_cultivatedGroundOnly && (hedefHeightmap == null || !hedefHeightmap.IsCultivated(hedefPos))) continue;

                        // A cell counts as occupied if any collider within 45% of the spacing
                        // belongs to a Plant or Pickable; a spacing of 1.15 gives a radius of
                        // about 0.52 m.
                        Collider[] carpanlar = Physics.OverlapSphere(hedefPos, aralik * 0.45f);
                        bool doluMu = carpanlar.Any(c => c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Pickable>() != null);

                        if (!doluMu)
                        {
                            GercekBitkiDik(piece, hedefPos, merkezRot, __instance.GetPlayerID());
                            // One set of resources is taken per plant spawned.
                            if (!__instance.NoCostCheat()) __instance.ConsumeResources(piece.m_resources, 1, -1, 1);
                        }
                    }
                }
            }
            finally { topluEkimCalisiyor = false; }
        }

        /// <summary>
        /// Spawns a plant and returns it. For cloned pieces it looks up the wild plant prefab by the
        /// seed name that follows the 15-character "Dorvovik_Plant_" prefix; only if that prefab is
        /// gone does it spawn the clone prefab instead.
        /// </summary>
        private static GameObject GercekBitkiDik(Piece piece, Vector3 pos, Quaternion rot, long creatorId)
        {
            GameObject spawnObj = piece.gameObject;
            bool ozelBitkiMi = piece.name.StartsWith("Dorvovik_Plant_");

            if (ozelBitkiMi && ZNetScene.instance != null)
            {
                string tohumAdi = piece.name.Substring("Dorvovik_Plant_".Length);
                if (YabaniBitkiHaritasi.TryGetValue(tohumAdi, out string gercekPrefabAdi))
                {
                    GameObject temiz = ZNetScene.instance.GetPrefab(gercekPrefabAdi);
                    if (temiz != null) spawnObj = temiz;
                }
            }

            GameObject yeniBitki = UnityEngine.Object.Instantiate(spawnObj, pos, rot);
            yeniBitki.SetActive(true);

            ZNetView netView = yeniBitki.GetComponent<ZNetView>();
            // The ZDO is written only when the spawned object has a valid network view.
            if (netView != null && netView.IsValid()) 
            {
                netView.GetZDO().Set("creator", creatorId);
                if (ozelBitkiMi && ZNet.instance != null)
                {
                    // Flags the bush as planted, stores the plant time as float seconds and marks
                    // it picked, so it starts empty and regrows after the configured minutes.
                    netView.GetZDO().Set("Dorvovik_TarlaBitkisi", true);
                    netView.GetZDO().Set("Dorvovik_EkimSaniye", (float)ZNet.instance.GetTimeSeconds());
                    netView.GetZDO().Set("picked", true); 
                }
            }

            Pickable pk = yeniBitki.GetComponent<Pickable>();
            if (ozelBitkiMi && pk != null)
            {
                // Bush prefabs only get their picked visual hidden; FilizUygula would skip any
                // name containing "Bush" anyway.
                if (spawnObj.name.EndsWith("Bush") && pk.m_hideWhenPicked != null)
                {
                    pk.m_hideWhenPicked.SetActive(false);
                    return yeniBitki;
                }
                FilizUygula(pk, true);
            }

            return yeniBitki;
        }

        /// <summary>
        /// Removes the first prefix-named pickable within 0.75 m of the centre, such as one just
        /// placed there, then plants a bush in its place through GercekBitkiDik.
        /// </summary>
        private static void SahteMerkeziDegistir(Piece piece, Vector3 merkez, Quaternion rotasyon, long creatorId)
        {
            Collider[] carpanlar = Physics.OverlapSphere(merkez, 0.75f);
            foreach (Collider c in carpanlar)
            {
                Pickable pk = c.GetComponentInParent<Pickable>();
                if (pk != null && pk.name.StartsWith("Dorvovik_Plant_"))
                {
                    ZNetView zView = pk.GetComponent<ZNetView>();
                    // Objects with a valid network view are destroyed through ZNetScene so the
                    // removal reaches the network; others use a plain Unity destroy.
                    if (zView != null && zView.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(pk.gameObject);
                    else UnityEngine.Object.Destroy(pk.gameObject);
                    break;
                }
            }
            GercekBitkiDik(piece, merkez, rotasyon, creatorId);
        }

        // ==========================================
        // SAHTE FIDANIN ETIKET VE VERIM DONGUSU
        // ==========================================
        [HarmonyPatch(typeof(Pickable), "Awake")]
        [HarmonyPostfix]
        private static void OzelBitkiBaslangic(Pickable __instance)
        {
            // On each Pickable wake-up, marks planted bushes and starts the timer of any that has
            // none.
            if (!ModAktif.Value || __instance == null || ZNet.instance == null) return;

            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid()) return;

            // A planted bush is recognised by its name prefix or by the ZDO flag, which covers
            // objects whose name lacks the prefix.
            bool ozelMi = __instance.name.StartsWith("Dorvovik_Plant_") || nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false);
            if (!ozelMi) return;

            // Only the owner writes the flag.
            if (nView.IsOwner()) nView.GetZDO().Set("Dorvovik_TarlaBitkisi", true);
            // -1 marks a missing plant time. Ownership is claimed before the write, and the bush
            // starts empty with the timer set to now.
            if (nView.GetZDO().GetFloat("Dorvovik_EkimSaniye", -1f) == -1f) 
            {
                nView.ClaimOwnership();
                nView.GetZDO().Set("Dorvovik_EkimSaniye", (float)ZNet.instance.GetTimeSeconds());
                nView.GetZDO().Set("picked", true);
            }

            FilizUygula(__instance, nView.GetZDO().GetBool("picked", false));
        }

        /// <summary>
        /// Keeps the picked visual of non-bush pickables shown. When picked, it is scaled to 0.85
        /// and raised to a local y of at least 0.15, so a y of 0.05 becomes 0.15 and a y of 0.3
        /// stays. When ready, it returns to full scale with y at 0.
        /// </summary>
        private static void FilizUygula(Pickable pk, bool picked)
        {
            if (pk == null || pk.m_hideWhenPicked == null || pk.name.Contains("Bush")) return;

            pk.m_hideWhenPicked.SetActive(true);
            pk.m_hideWhenPicked.transform.localScale = picked ? Vector3.one * 0.85f : Vector3.one;
            Vector3 basePos = pk.m_hideWhenPicked.transform.localPosition;
            pk.m_hideWhenPicked.transform.localPosition = new Vector3(basePos.x, picked ? Mathf.Max(basePos.y, 0.15f) : 0f, basePos.z);
        }

        /// <summary>
        /// Re-applies the visual after the game's SetPicked, which would otherwise set that object
        /// according to the picked state.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "SetPicked")]
        [HarmonyPostfix]
        private static void FilizGorunurluguKoru(Pickable __instance, bool picked)
        {
            if (!ModAktif.Value || __instance == null) return;

            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid() || !nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false)) return;
            FilizUygula(__instance, picked);
        }

        /// <summary>
        /// Takes over respawn for flagged pickables and returns false so the game's timer never
        /// runs for them; unflagged ones return true and keep the game's behaviour.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "UpdateRespawn")]
        [HarmonyPrefix]
        private static bool OzelBitkiBuyumeKontrol(Pickable __instance)
        {
            if (!ModAktif.Value || __instance == null || ZNet.instance == null) return true;

            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid()) return true;
            if (!nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false)) return true;

            bool picked = nView.GetZDO().GetBool("picked", false);
            // A bush that is already ready needs no growth check.
            if (!picked) return false;

            FilizUygula(__instance, picked: true);
            float ekimSaniye = nView.GetZDO().GetFloat("Dorvovik_EkimSaniye", -1f);
            // Without a stored plant time the bush stays picked until OzelBitkiBaslangic writes
            // one.
            if (ekimSaniye == -1f) return false;

            // With 45 minutes the target is 2700 s: a bush planted at server time 1000 becomes
            // ready once the time reaches 3700.
            double gecenSaniye = ZNet.instance.GetTimeSeconds() - ekimSaniye;
            double buyumeBitisSaniye = YetismeSuresiDakika.Value * 60.0;

            // Only the owner flips the state, so a single client writes the ZDO.
            if (gecenSaniye >= buyumeBitisSaniye && nView.IsOwner())
            {
                Traverse.Create(__instance).Method("SetPicked", false).GetValue();
                if (__instance.m_hideWhenPicked != null) __instance.m_hideWhenPicked.transform.localScale = Vector3.one;
            }
            return false;
        }

        // ==========================================
        // EKILEN BITKILERDEN VERIMLI HASAT
        // ==========================================
        [HarmonyPatch(typeof(Pickable), "Interact")]
        [HarmonyPrefix]
        private static bool OzelBitkiHasat(Pickable __instance, Humanoid character, bool repeat, ref bool __result)
        {
            if (!ModAktif.Value || __instance == null || character == null) return true;

            // A first press with Left Shift, outside an area harvest, harvests the area around
            // this pickable instead of picking it alone, and reports the interaction as handled.
            if (!topluHasatCalisiyor && Input.GetKey(KeyCode.LeftShift) && !repeat)
            {
                topluHasatCalisiyor = true;
                try { TopluHasatYap(character, __instance.transform.position); }
                finally { topluHasatCalisiyor = false; }
                __result = true; return false;
            }

            ZNetView nView = __instance.GetComponent<ZNetView>();
            // Unflagged pickables fall through to the game's own Interact.
            if (nView == null || !nView.IsValid() || !nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false)) return true;
            // A bush that is still growing refuses the interaction.
            if (nView.GetZDO().GetBool("picked", false)) { __result = false; return false; }

            // Ownership is taken before the ZDO writes below.
            nView.ClaimOwnership();

            int hasatAdedi = HasatMiktari.Value;
            if (__instance.m_itemPrefab != null)
            {
                for (int i = 0; i < hasatAdedi; i++)
                {
                    // Each item appears 0.4 m above the bush with up to 0.25 m of random spread.
                    Vector3 dagilmaPos = __instance.transform.position + Vector3.up * 0.4f + UnityEngine.Random.insideUnitSphere * 0.25f;
                    GameObject yereDusenMeyve = UnityEngine.Object.Instantiate(__instance.m_itemPrefab, dagilmaPos, Quaternion.identity);
                    ItemDrop dropData = yereDusenMeyve.GetComponent<ItemDrop>();
                    if (dropData != null)
                    {
                        Player playerChar = character as Player;
                        // If a player has room, the item goes straight into the inventory and the
                        // world copy is destroyed. Otherwise, or for a non-player character, it
                        // stays on the ground.
                        if (playerChar != null && playerChar.GetInventory().CanAddItem(dropData.m_itemData)) { playerChar.GetInventory().AddItem(dropData.m_itemData); ZNetScene.instance.Destroy(yereDusenMeyve); }
                    }
                }
            }

            // Restarts the regrowth countdown from the moment of harvest.
            nView.GetZDO().Set("Dorvovik_EkimSaniye", (float)ZNet.instance.GetTimeSeconds()); 
            Traverse.Create(__instance).Method("SetPicked", true).GetValue();             

            __instance.m_pickEffector?.Create(__instance.transform.position, Quaternion.identity, null);
            __result = true; return false;
        }

        /// <summary>
        /// Interacts with every loaded, unpicked pickable whose distance is at most the radius, so
        /// with 8 m a bush at 8.0 m is included and one at 8.1 m is not. Flagged bushes go through
        /// OzelBitkiHasat, and the rest through the game's Interact.
        /// </summary>
        private static void TopluHasatYap(Humanoid karakter, Vector3 merkez)
        {
            float hasatRadius = HasatMenzili.Value;
            // Scans all loaded Pickable objects on each call.
            foreach (Pickable pk in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                if (pk == null || Vector3.Distance(merkez, pk.transform.position) > hasatRadius) continue;
                ZNetView nView = pk.GetComponent<ZNetView>();
                if (nView == null || !nView.IsValid() || nView.GetZDO().GetBool("picked", false)) continue;
                pk.Interact(karakter, false, false);
            }
        }

        [HarmonyPatch(typeof(Pickable), "GetHoverText")]
        [HarmonyPostfix]
        private static void OzelBitkiEtiket(Pickable __instance, ref string __result)
        {
            if (!ModAktif.Value || __instance == null || ZNet.instance == null) return;

            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid()) return;

            // A planted bush gets its own text in full: ready, or growth progress.
            if (nView.GetZDO().GetBool("Dorvovik_TarlaBitkisi", false))
            {
                bool isPicked = nView.GetZDO().GetBool("picked", false);
                string displayName = __instance.GetHoverName();
                if (!isPicked)
                {
                    __result = $"{displayName} (Hasada Hazir - {HasatMiktari.Value}x)\n[E] Topla  |  [Sol Shift + E] Toplu Hasat";
                    return;
                }

                float ekimSaniye = nView.GetZDO().GetFloat("Dorvovik_EkimSaniye", 0f);
                double gecenSaniye = ZNet.instance.GetTimeSeconds() - ekimSaniye;
                double buyumeBitisSaniye = YetismeSuresiDakika.Value * 60.0;
                // With 2700 s of growth and 900 s elapsed this gives 33% and 1800 s remaining,
                // shown as 30:00.
                float yuzde = Mathf.Clamp01((float)(gecenSaniye / buyumeBitisSaniye)) * 100f;
                int kalanSaniye = Mathf.Max(0, Mathf.CeilToInt((float)(buyumeBitisSaniye - gecenSaniye)));

                // Hovering also completes growth on the owner, so a bush can become ready here
                // before UpdateRespawn runs; a non-owner only changes the text and scale.
                if (kalanSaniye <= 0)
                {
                    if (nView.IsOwner()) Traverse.Create(__instance).Method("SetPicked", false).GetValue();
                    if (__instance.m_hideWhenPicked != null) __instance.m_hideWhenPicked.transform.localScale = Vector3.one;
                    __result = $"{displayName} (Hasada Hazir - {HasatMiktari.Value}x)\n[E] Topla  |  [Sol Shift + E] Toplu Hasat";
                    return;
                }

                int dk = kalanSaniye / 60; int sn = kalanSaniye % 60;
                __result = $"{displayName}\nYetisme Durumu: %{Mathf.FloorToInt(yuzde)} (Kalan Sure: {dk:00}:{sn:00})";
                return;
            }

            // Other pickables keep the game's text plus an area-harvest hint.
            __result += "\n[Sol Shift + E] Alandaki Tum Ekinleri Topla";
        }

        [HarmonyPatch(typeof(Plant), "GetHoverText")]
        [HarmonyPostfix]
        private static void NormalFidanEtiket(Plant __instance, ref string __result)
        {
            if (!ModAktif.Value || __instance == null) return;
            // TimeSincePlanted is invoked by name through Traverse and compared with m_growTime,
            // both in seconds.
            double gecenSure = Traverse.Create(__instance).Method("TimeSincePlanted").GetValue<double>();
            float buyumeSuresi = __instance.m_growTime;
            // A grow time of zero or less adds nothing, which also avoids a division by zero.
            if (buyumeSuresi > 0f)
            {
                float yuzde = Mathf.Clamp01((float)(gecenSure / buyumeSuresi)) * 100f;
                // A grow time of 3000 s with 2950 s elapsed gives 98% and 50 s remaining, shown as
                // 00:50.
                int kalanToplamSaniye = Mathf.Max(0, Mathf.CeilToInt(buyumeSuresi - (float)gecenSure));
                int dk = kalanToplamSaniye / 60; int sn = kalanToplamSaniye % 60;
                __result += $"\nYetisme Durumu: %{Mathf.FloorToInt(yuzde)} (Kalan Sure: {dk:00}:{sn:00})";
            }
        }

        /// <summary>
        /// Each frame, shows the preview grid only while Left Shift is held over an active ghost of
        /// a Plant piece or cloned bush; in every other case the markers are hidden.
        /// </summary>
        private void Update()
        {
            if (!ModAktif.Value || Player.m_localPlayer == null || !Input.GetKey(KeyCode.LeftShift)) { SablonuGizle(); return; }

            GameObject ghostObj = Traverse.Create(Player.m_localPlayer).Field("m_placementGhost").GetValue<GameObject>();
            if (ghostObj == null || !ghostObj.activeSelf) { SablonuGizle(); return; }

            Piece piece = ghostObj.GetComponent<Piece>();
            if (piece == null) { SablonuGizle(); return; }

            Plant fidan = piece.GetComponent<Plant>();
            bool ozelFidanMi = piece.name.StartsWith("Dorvovik_Plant_");

            if (fidan == null && !ozelFidanMi) { SablonuGizle(); return; }
            SablonuGoster(ghostObj.transform.position, ghostObj.transform.rotation, fidan, piece);
        }

        /// <summary>
        /// Resizes the marker pool to size squared, trimming from the end or creating cubes, then
        /// places one marker per grid cell and colours it by whether the cell can be planted.
        /// </summary>
        private static void SablonuGoster(Vector3 merkez, Quaternion rotasyon, Plant fidan, Piece piece)
        {
            int boyut = Mathf.Clamp(IzgaraBoyutu.Value, 2, 10);
            int hedefNoktaSayisi = boyut * boyut;

            if (sablonMateryal == null)
            {
                // One shared material is created on first use.
                sablonMateryal = new Material(Shader.Find("Sprites/Default"));
                sablonMateryal.color = new Color(0.2f, 0.95f, 0.35f, 0.75f);
            }

            while (sablonNoktalari.Count > hedefNoktaSayisi)
            {
                int sonIndex = sablonNoktalari.Count - 1;
                if (sablonNoktalari[sonIndex] != null) UnityEngine.Object.Destroy(sablonNoktalari[sonIndex]);
                sablonNoktalari.RemoveAt(sonIndex);
            }

            while (sablonNoktalari.Count < hedefNoktaSayisi)
            {
                GameObject nokta = GameObject.CreatePrimitive(PrimitiveType.Cube);
                nokta.name = "Dorvovik_FarmGridMarker";
                // The collider is removed so the markers have no physics presence.
                UnityEngine.Object.Destroy(nokta.GetComponent<Collider>());
                nokta.transform.localScale = new Vector3(0.32f, 0.03f, 0.32f);
                nokta.GetComponent<Renderer>().material = sablonMateryal;
                UnityEngine.Object.DontDestroyOnLoad(nokta);
                sablonNoktalari.Add(nokta);
            }

            // Same spacing and offset formulas as IzgaraTopluEkim, so the preview matches where
            // plants will go; both must change together.
            float aralik = fidan != null ? Mathf.Max(0.85f, fidan.m_growRadius * 2.05f) : 1.15f;
            float baslangicOffset = -((boyut - 1) * 0.5f);

            int noktaIndex = 0;
            for (int x = 0; x < boyut; x++)
            {
                for (int z = 0; z < boyut; z++)
                {
                    GameObject kutucuk = sablonNoktalari[noktaIndex++];
                    float ilaveX = (baslangicOffset + x) * aralik;
                    float ilaveZ = (baslangicOffset + z) * aralik;
                    Vector3 rotasyonluIlaveEk = rotasyon * new Vector3(ilaveX, 0f, ilaveZ);
                    Vector3 sanalPoz = merkez + rotasyonluIlaveEk;

                    // Markers sit 0.04 m above the ground height.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(sanalPoz, out float yukseklik)) sanalPoz.y = yukseklik + 0.04f;
                    bool dikilebilirMi = true;
                    // Unlike planting, a cell with no heightmap counts as plantable here. The
                    // centre cell is drawn as well, and occupancy is not checked.
                    if (piece.m_cultivatedGroundOnly && Heightmap.FindHeightmap(sanalPoz) != null && !Heightmap.FindHeightmap(sanalPoz).IsCultivated(sanalPoz)) dikilebilirMi = false;

                    kutucuk.SetActive(true);
                    kutucuk.transform.position = sanalPoz;
                    // Reading Renderer.material gives each marker its own material instance, so
                    // the colour of one cell does not change the shared material.
                    kutucuk.GetComponent<Renderer>().material.color = dikilebilirMi ? new Color(0.2f, 0.95f, 0.35f, 0.8f) : new Color(0.95f, 0.2f, 0.2f, 0.7f);
                }
            }
        }

        /// <summary>
        /// Only deactivates the markers, keeping the pool for the next frame the preview is shown.
        /// </summary>
        private static void SablonuGizle()
        {
            for (int i = 0; i < sablonNoktalari.Count; i++) if (sablonNoktalari[i] != null && sablonNoktalari[i].activeSelf) sablonNoktalari[i].SetActive(false);
        }
    }
}
