// Stand-in for the Jotunn library: the prefab cache, the vanilla-prefab event, piece configs and
// the piece tables that the plug-in fills.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PiecePrefab = Object.Instantiate(Managers.PrefabManager.Cache.GetPrefab<GameObject>(baseName));
            PiecePrefab.name = name;
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        /// <summary>
        /// Jotunn raises this event itself once the game's prefabs are loaded; the stub leaves it
        /// to RaiseVanillaPrefabsAvailable, which any caller may run at any time and any number of
        /// times.
        /// </summary>
        public static event Action OnVanillaPrefabsAvailable;

        // The host's call once the game's prefabs exist.
        public static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                return Object.Live.OfType<T>().FirstOrDefault(found => found.name == name);
            }
        }
    }

    public sealed class PieceManager
    {
        private readonly List<CustomPiece> _pieces = new List<CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (_pieces.Any(piece => piece.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                return false;
            }
            _pieces.Add(customPiece);
            return true;
        }

        // What a piece table holds, in the order the pieces were added.
        public IEnumerable<CustomPiece> GetPieces(string pieceTable)
        {
            return _pieces.Where(piece => piece.PieceConfig.PieceTable == pieceTable);
        }
    }
}
