// Does the host's part, in the hosts' order: BepInEx loads the plug-in, the game creates its floor
// prefabs, Jotunn raises the vanilla-prefab event, the Hammer's table is printed, the game quits.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AlvaNex.Example
{
    public static class Program
    {
        /// <summary>
        /// The floors must exist before the event is raised, because pieces are cloned from prefabs
        /// that Cache.GetPrefab finds by name among live objects. Destroying the manager comes
        /// last, so OnDestroy reaches the plug-in only after the table is printed.
        /// </summary>
        public static void Main(string[] floorNames)
        {
            GameObject manager = LoadPlugin();
            CreateFloors(floorNames);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            PrintHammer();
            Object.Destroy(manager);
        }

        public static GameObject LoadPlugin()
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<Plugin>();
            return manager;
        }

        public static void CreateFloors(IEnumerable<string> floorNames)
        {
            foreach (string floorName in floorNames)
            {
                GameObject floor = new GameObject(floorName);
                floor.AddComponent<Piece>();
                // Each floor gets a child named after it, such as piece_wood_floor_model, so a
                // clone of the floor carries a child Renderer under that name, which PrintHammer
                // lists as shown or hidden.
                GameObject model = new GameObject(floorName + "_model");
                model.AddComponent<Renderer>();
                model.transform.SetParent(floor.transform, false);
            }
        }

        public static void PrintHammer()
        {
            foreach (CustomPiece piece in PieceManager.Instance.GetPieces("Hammer"))
            {
                PieceConfig config = piece.PieceConfig;
                // Passing true asks for inactive objects too. The array holds the prefab's own
                // renderers first, then its children's, depth first.
                Renderer[] renderers = piece.PiecePrefab.GetComponentsInChildren<Renderer>(true);
                Console.WriteLine($"{piece.PiecePrefab.name}: {config.PieceTable} / {config.Category} / {config.Name}: {config.Description}");
                Console.WriteLine("  cost: " + string.Join(", ", config.Requirements.Select(requirement => $"{requirement.Amount} {requirement.Item}")));
                Console.WriteLine($"  icon: {config.Icon.name} {config.Icon.rect.width}x{config.Icon.rect.height}, {config.Icon.pixelsPerUnit} pixels per unit");
                Console.WriteLine($"  removable: {piece.PiecePrefab.GetComponent<Piece>().m_canBeRemoved}");
                Console.WriteLine("  shows: " + string.Join(", ", renderers.Where(renderer => renderer.enabled).Select(renderer => renderer.gameObject.name)));
                Console.WriteLine("  hidden: " + string.Join(", ", renderers.Where(renderer => !renderer.enabled).Select(renderer => renderer.gameObject.name)));
            }
        }
    }
}
