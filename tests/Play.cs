using System.IO;
using System.Linq;
using HarmonyLib;
using ObteLin;
using ObteLin.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The plug-in's static state, Harmony's patches and the engine's objects are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObteLin.Tests
{
    /// <summary>Starts the host example's world afresh for each test and plays the player's part in it.</summary>
    public static class Play
    {
        public static World Start(string config = "")
        {
            SceneManager.LoadScene("world");
            // The loader loads a plug-in once per game; each test loads it again, so the last load's patches go first.
            new Harmony(SmartFarmPlugin.ModGUID).UnpatchAll(SmartFarmPlugin.ModGUID);
            Input.SetKey(KeyCode.LeftShift, false);
            BepInEx.Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, SmartFarmPlugin.ModGUID + ".cfg"), config);
            return World.Start();
        }

        public static void Place(this World w, string piece, float x, float z, bool shift = false, float yaw = 0f, float y = 0f)
        {
            Input.SetKey(KeyCode.LeftShift, shift);
            w.Player.AimPlacementGhost(w.FindPiece(piece), new Vector3(x, y, z), Quaternion.Euler(0f, yaw, 0f));
            w.Player.PlacePiece(w.FindPiece(piece));
            Input.SetKey(KeyCode.LeftShift, false);
        }

        /// <summary>A wild pickable of the game's own, not planted by the plug-in.</summary>
        public static Pickable Wild(this World w, string prefab, float x, float z) =>
            Object.Instantiate(w.Scene.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity).GetComponent<Pickable>();

        public static T[] Live<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        public static ZDO Zdo(this Component c) => c.GetComponent<ZNetView>().GetZDO();

        public static int Count(this World w, string item) => w.Player.GetInventory().CountItems(item);

        public static int Ground() => Live<ItemDrop>().Length;

        public static Pickable At(float x, float z) => World.Nearest<Pickable>(x, z);

        public static bool Interact(this World w, float x, float z, bool shift = false)
        {
            Input.SetKey(KeyCode.LeftShift, shift);
            bool done = At(x, z).Interact(w.Player, false, false);
            Input.SetKey(KeyCode.LeftShift, false);
            return done;
        }

        public static Vector3[] Positions<T>() where T : Component => Live<T>().Select(c => c.transform.position).ToArray();
    }
}
