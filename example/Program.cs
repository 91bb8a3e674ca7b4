/*
 * The host example: plays the loader's and the game's part. It starts the world with the plug-in
 * loaded, then reads the player's actions from standard input, one a line, and prints what came of
 * each. Actions:
 *   select PIECE X Z YAW   aim the ghost of a cultivator piece     shift down|up   hold or release Left Shift
 *   place                  place the selected piece                 frame           run one frame
 *   wait SECONDS           let time pass                            interact X Z    interact with the nearest pickable
 *   hover X Z              hover the nearest pickable or plant      nocost on|off   the no-cost cheat
 *   inventory              the player's items                       plants          the plants in the world and their ZDOs
 */
using System;
using System.Linq;
using UnityEngine;

namespace ObteLin.Example
{
    /// <summary>
    /// Main builds one World, then treats each non-empty line of standard input as an action named
    /// by its first word; it stops when input ends and ReadLine gives null.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            World world = World.Start();
            Console.WriteLine("cultivator pieces: " + string.Join(", ", world.Cultivator.m_pieces.Select(p => p.name)));
            Console.WriteLine("known recipes: " + string.Join(", ", world.Player.m_knownRecipes));
            // The piece chosen by select is kept across lines, and place uses the last one chosen.
            Piece selected = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries keeps repeated spaces from making empty arguments, and a
                // blank line gives no entries, so it is skipped before it is echoed.
                string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0) continue;
                Console.WriteLine("> " + line);
                // The invariant culture makes a dot the decimal separator whatever the machine's
                // locale, so "0.5" always parses as a half.
                float F(int i) => float.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture);
                switch (a[0])
                {
                    case "select":
                        // FindPiece matches the prefab's object name, such as "sapling_carrot",
                        // and not the piece's display name "Carrot sapling".
                        selected = world.FindPiece(a[1]);
                        if (selected == null) { Console.WriteLine("no such piece"); break; }
                        // The ghost is placed at the zone's flat ground height, with X and Z from
                        // arguments 2 and 3 and a yaw in degrees from argument 4: "select
                        // sapling_carrot 10 0 90" aims the sapling at (10, 0, 0) turned a quarter
                        // round.
                        world.Player.AimPlacementGhost(selected, new Vector3(F(2), world.Zone.m_groundHeight, F(3)), Quaternion.Euler(0f, F(4), 0f));
                        break;
                    case "shift":
                        // Any second word other than "down" releases the key.
                        Input.SetKey(KeyCode.LeftShift, a[1] == "down");
                        break;
                    case "place":
                        // With the cheat on, the requirement check is skipped, matching
                        // PlacePiece, which then consumes nothing. With it off, one missing carrot
                        // seed gives "cannot pay". After placing, the plants and inventory are
                        // printed.
                        if (selected == null) Console.WriteLine("select a piece first");
                        else if (!world.Player.NoCostCheat() && !world.Player.HaveRequirements(selected, Player.RequirementMode.CanBuild)) Console.WriteLine("cannot pay");
                        else { world.Player.PlacePiece(selected); PrintPlants(); PrintInventory(world.Player); }
                        break;
                    case "frame":
                        // RunFrame calls Update on behaviours of active objects, and the markers
                        // are then counted by name among renderers of active objects.
                        MonoBehaviour.RunFrame();
                        Renderer[] markers = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None).Where(r => r.name == "Dorvovik_FarmGridMarker").ToArray();
                        // A marker counts as green when its green channel exceeds red, and as red
                        // the other way round, so one with equal channels is in neither count.
                        Console.WriteLine($"markers shown: {markers.Length}, green {markers.Count(m => m.material.color.g > m.material.color.r)}, red {markers.Count(m => m.material.color.r > m.material.color.g)}");
                        break;
                    case "wait":
                        // PassTime moves the network clock on and then runs each pickable's
                        // respawn check.
                        world.Net.PassTime(F(1));
                        Console.WriteLine($"time: {world.Net.GetTimeSeconds()} s");
                        break;
                    case "interact":
                        // With no active pickable, the null result prints an empty name and an
                        // empty interact result.
                        Pickable pickable = World.Nearest<Pickable>(F(1), F(2));
                        Console.WriteLine($"{pickable?.name} interact: {pickable?.Interact(world.Player, false, false)}");
                        // Item prefabs sit under an inactive root and are not counted, so
                        // ItemDrops here are only dropped copies; each pick effect is a clone
                        // named "vfx_pick(Clone)".
                        Console.WriteLine($"items on the ground: {UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length}, pick effects: {UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "vfx_pick(Clone)")}");
                        PrintInventory(world.Player);
                        break;
                    case "hover":
                        Pickable p = World.Nearest<Pickable>(F(1), F(2));
                        Plant s = World.Nearest<Plant>(F(1), F(2));
                        // The plant is chosen only when it is strictly nearer to (X, 0, Z), so on
                        // a tie the pickable's hover text is printed.
                        bool plantNearer = s != null && (p == null || Vector3.Distance(s.transform.position, new Vector3(F(1), 0f, F(2))) < Vector3.Distance(p.transform.position, new Vector3(F(1), 0f, F(2))));
                        Console.WriteLine(plantNearer ? s.GetHoverText() : p?.GetHoverText());
                        break;
                    case "nocost":
                        // Any word other than "on" turns the cheat off.
                        world.Player.m_noPlacementCost = a[1] == "on";
                        break;
                    case "inventory":
                        PrintInventory(world.Player);
                        break;
                    case "plants":
                        PrintPlants();
                        break;
                    default:
                        Console.WriteLine("unknown action");
                        break;
                }
            }
        }

        /// <summary>
        /// There is one entry per inventory slot, so an item spread over several stacks is listed
        /// several times.
        /// </summary>
        private static void PrintInventory(Player player) =>
            Console.WriteLine("inventory: " + string.Join(", ", player.GetInventory().m_items.Select(i => $"{i.m_shared.m_name} x{i.m_stack}")));

        private static void PrintPlants()
        {
            // Every active ZNetView is listed, pickables as well as placed saplings. Prefabs under
            // the inactive root are left out.
            ZNetView[] plants = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None);
            Console.WriteLine($"plants: {plants.Length}");
            foreach (ZNetView v in plants)
            {
                GameObject visual = v.GetComponent<Pickable>()?.m_hideWhenPicked;
                // Only pickables have a hide-when-picked child. It is shown with its x scale, or
                // reported hidden after picking, while a sapling adds nothing.
                string shown = visual == null ? "" : visual.activeSelf ? $", visual shown at scale {visual.transform.localScale.x}" : ", visual hidden";
                // The ZDO prints its values as key=value pairs in the order they were first set.
                Console.WriteLine($"  {v.name} at {v.transform.position}: {v.GetZDO()}{shown}");
            }
        }
    }
}
