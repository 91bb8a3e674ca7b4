/*
 * The host example's small world, built with the game stand-in: the loader loads the plug-in,
 * the scene wakes and the local player is set, as in the game.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObteLin.Example
{
    public class World
    {
        public GameObject PrefabRoot, Main;
        public ZNet Net;
        public ZNetScene Scene;
        public ObjectDB Db;
        public ZoneSystem Zone;
        public Heightmap Ground;
        public PieceTable Cultivator = new PieceTable();
        public SmartFarmPlugin Plugin;
        public Player Player;

        /// <summary>Builds the world, loads the plug-in with the config file in BepInEx.Paths.ConfigPath, wakes the scene and sets the player.</summary>
        public static World Start()
        {
            World w = new World();
            w.Build();
            // Adding the plug-in before the scene wakes means any Awake of its component runs
            // before those of ZNet, ObjectDB, ZoneSystem and ZNetScene.
            w.LoadPlugin();
            w.WakeScene();
            w.SetPlayer();
            return w;
        }

        public void Build()
        {
            PrefabRoot = new GameObject("Prefabs");
            // An inactive root keeps every prefab below it asleep: no Awake runs, so prefab
            // ZNetViews get no ZDO, and FindObjectsByType skips them.
            PrefabRoot.SetActive(false);

            GameObject cultivator = Item("Cultivator", "Cultivator");
            // Hanging the piece table on the cultivator item is how UpdateKnownRecipesList finds
            // the sapling.
            cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = Cultivator;
            ItemDrop carrotSeeds = Item("CarrotSeeds", "Carrot seeds").GetComponent<ItemDrop>();
            List<GameObject> items = new List<GameObject> { cultivator, carrotSeeds.gameObject };
            // The list's order is Cultivator 0, CarrotSeeds 1, Raspberry 2, Blueberries 3,
            // Cloudberry 4, Mushroom 5, and the pickables below take their items by these indices.
            foreach (string seed in new[] { "Raspberry", "Blueberries", "Cloudberry", "Mushroom" }) items.Add(Item(seed, seed));

            GameObject effect = Child(PrefabRoot, "vfx_pick");
            List<GameObject> prefabs = new List<GameObject>
            {
                // Cloudberry has no CloudberryBush: its pair is the one with a missing prefab.
                Pickable("RaspberryBush", items[2], "Berries", effect),
                Pickable("BlueberryBush", items[3], "Berries", effect),
                Pickable("Pickable_Mushroom", items[5], "Cap", effect),
            };

            GameObject sapling = NetworkObject("sapling_carrot");
            Piece piece = sapling.AddComponent<Piece>();
            piece.m_name = "Carrot sapling";
            piece.m_cultivatedGroundOnly = true;
            // Each placement costs one carrot seed, so the 20 given in SetPlayer pay for 20
            // placements.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = carrotSeeds, m_amount = 1 } };
            Plant plant = sapling.AddComponent<Plant>();
            plant.m_growRadius = 0.5f;
            plant.m_growTime = 3000f;
            prefabs.Add(sapling);
            Cultivator.m_pieces.Add(sapling);

            Main = new GameObject("_GameMain");
            // Kept inactive so that no component wakes while its fields are filled in; WakeScene
            // activates it.
            Main.SetActive(false);
            Net = Main.AddComponent<ZNet>();
            Db = Main.AddComponent<ObjectDB>();
            Db.m_items = items;
            Zone = Main.AddComponent<ZoneSystem>();
            Scene = Main.AddComponent<ZNetScene>();
            // This has to be set before WakeScene, since ZNetScene registers its prefabs by name
            // hash only in its Awake.
            Scene.m_prefabs = prefabs;

            // One terrain square around the origin, tilled only within 2.5 m of (10, 0, 0).
            Ground = new GameObject("Terrain").AddComponent<Heightmap>();
            // The default width of 64 spans -32 to 32 in x and z. IsCultivated compares only
            // horizontal distance, so (12, 0, 0) is tilled and (13, 0, 0) is not.
            Ground.Cultivate(new Vector3(10f, 0f, 0f), 2.5f);
        }

        /// <summary>The loader's part: it adds the plug-in's component, which wakes it.</summary>
        public void LoadPlugin() => Plugin = new GameObject("BepInEx_Manager").AddComponent<SmartFarmPlugin>();

        /// <summary>
        /// Activation runs the Awake of each component in the order added: ZNet, ObjectDB,
        /// ZoneSystem, then ZNetScene.
        /// </summary>
        public void WakeScene() => Main.SetActive(true);

        public void SetPlayer()
        {
            Player = new GameObject("Player").AddComponent<Player>();
            Give("CarrotSeeds", 20);
            Give("Raspberry", 20);
            Give("Mushroom", 10);
            Give("Cloudberry", 5);
            // SetLocalPlayer reads ObjectDB.instance, which exists only after WakeScene, and
            // counts held items, so it must follow the Give calls: a piece becomes known only when
            // each of its resources is held.
            Player.SetLocalPlayer();
        }

        public void Give(string item, int amount)
        {
            // Clone copies only the ItemData fields, so the copy shares m_shared with the prefab,
            // and only its stack is set here.
            ItemDrop.ItemData data = Db.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = amount;
            // AddItem first tops up stacks with the same display name, then opens new slots of up
            // to 50, so 20 carrot seeds take one of the player's 8 slots.
            Player.GetInventory().AddItem(data);
        }

        /// <summary>
        /// Gives null when no piece's object name matches.
        /// </summary>
        public Piece FindPiece(string name) => Cultivator.m_pieces.Find(p => p != null && p.name == name)?.GetComponent<Piece>();

        /// <summary>The live component of type T nearest to x z.</summary>
        public static T Nearest<T>(float x, float z) where T : Component
        {
            T best = null;
            // Only components on objects active in the hierarchy are searched, so prefabs and the
            // placement ghost are never chosen. Distance is measured to (x, 0, z), a tie keeps the
            // first one found, and with none the result is null.
            foreach (T c in Object.FindObjectsByType<T>(FindObjectsSortMode.None))
                if (best == null || Vector3.Distance(c.transform.position, new Vector3(x, 0f, z)) < Vector3.Distance(best.transform.position, new Vector3(x, 0f, z))) best = c;
            return best;
        }

        private GameObject Item(string prefabName, string displayName)
        {
            GameObject go = Child(PrefabRoot, prefabName);
            ItemDrop.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_icons = new[] { new Sprite { name = displayName + " icon" } };
            return go;
        }

        private GameObject NetworkObject(string name)
        {
            GameObject go = Child(PrefabRoot, name);
            // The ZNetView gives each instance its ZDO when it wakes, and the Collider lets
            // Physics.OverlapSphere find the object.
            go.AddComponent<ZNetView>();
            go.AddComponent<Collider>();
            return go;
        }

        private GameObject Pickable(string name, GameObject item, string visual, GameObject effect)
        {
            GameObject go = NetworkObject(name);
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = item;
            // The visual child is copied with each instance, and GameObject.Copy points the
            // clone's m_hideWhenPicked at the clone's own child rather than at the prefab's.
            pickable.m_hideWhenPicked = Child(go, visual);
            // Interact creates this effect as "vfx_pick(Clone)" at the pickable's position, which
            // Program counts.
            pickable.m_pickEffector.m_effectPrefabs = new[] { effect };
            return go;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject go = new GameObject(name);
            // A child under an inactive parent is inactive in the hierarchy, which is what keeps
            // the prefabs asleep.
            go.transform.SetParent(parent.transform);
            return go;
        }
    }
}
