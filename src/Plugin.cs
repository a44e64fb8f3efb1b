/*
 * Adds two market-wagon build pieces to the Hammer once the game's vanilla prefabs are available,
 * using Jotunn. Awake stores the logger and subscribes WagonPiece.Register to Jotunn's prefab
 * event. Register picks a vanilla floor prefab to clone, loads an embedded AssetBundle and an
 * embedded PNG icon, then builds an open and a closed variant. Each variant clones the floor
 * piece, parents a copy of a bundle visual under it and hides the floor's own renderers, so the
 * piece shows the wagon instead of the floor. The bundle, icon and reflected image loader are
 * cached in static fields that both variants share.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AlvaNex
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.galretix.alvanex";
        public const string NAME = "AlvaNex";
        public const string VERSION = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            // Log is set before the subscription because Register and every helper it calls write
            // through Plugin.Log.
            Log = Logger;
            PrefabManager.OnVanillaPrefabsAvailable += WagonPiece.Register;
            Log.LogInfo($"{NAME} {VERSION} loaded; waiting for vanilla prefabs");
        }

        private void OnDestroy()
        {
            // Register also removes itself when it runs, and removing a handler that is no longer
            // attached leaves a C# event unchanged.
            PrefabManager.OnVanillaPrefabsAvailable -= WagonPiece.Register;
        }
    }

    internal static class WagonPiece
    {
        /// <summary>
        /// Manifest resource names carry the default namespace and folder path as a prefix, so only
        /// the ending is matched, ignoring case.
        /// </summary>
        private const string BundleResourceSuffix = ".Assets.Wagon.alvanex_market_wagons";
        private const string OpenVisualName = "HouseholdMarketWagon_Open_Visual";
        private const string ClosedVisualName = "HouseholdMarketWagon_Closed_Visual";

        /// <summary>
        /// Set to true only after both variants have been added to the PieceManager.
        /// </summary>
        private static bool _registered;
        private static AssetBundle _visualBundle;
        private static Sprite _wagonIcon;
        /// <summary>
        /// Resolved on the first TryLoadImage call and reused after that.
        /// </summary>
        private static MethodInfo _loadImage;

        public static void Register()
        {
            if (_registered)
            {
                return;
            }

            // The handler detaches before any work, so later raises of the event never call
            // Register again, whether or not this run succeeds.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            string buildSourceName = FindBuildPiecePrefabName();
            // LoadBundle runs only when a floor prefab was found, because || stops at the first
            // true operand.
            if (buildSourceName == null || !LoadBundle())
            {
                return;
            }

            Sprite icon = LoadWagonIcon();
            if (icon == null)
            {
                return;
            }

            bool openRegistered = RegisterWagon(
                buildSourceName,
                "piece_alvanex_open",
                OpenVisualName,
                "AlvaNex (Open)",
                "A rustic market wagon with its canopy open.",
                icon);

            bool closedRegistered = RegisterWagon(
                buildSourceName,
                "piece_alvanex_closed",
                ClosedVisualName,
                "AlvaNex (Closed)",
                "A rustic market wagon with its canopy closed.",
                icon);

            // Both RegisterWagon calls have already run by this point. If the open variant
            // succeeds and the closed one fails, the open piece stays added but _registered
            // remains false.
            _registered = openRegistered && closedRegistered;

            if (_registered)
            {
                Plugin.Log.LogInfo("AlvaNex pieces registered");
            }
        }

        private static bool RegisterWagon(string buildSourceName, string pieceName, string visualName, string displayName, string description, Sprite icon)
        {
            GameObject visualPrefab = LoadVisualPrefab(visualName);
            if (visualPrefab == null)
            {
                Plugin.Log.LogError($"AlvaNex: visual prefab '{visualName}' was not found in the embedded bundle.");
                return false;
            }

            PieceConfig config = new PieceConfig();
            config.PieceTable = "Hammer";
            config.Category = "AlvaNex";
            config.Name = displayName;
            config.Description = description;
            config.Icon = icon;
            config.Requirements = new[]
            {
                new RequirementConfig { Item = "Wood", Amount = 40 },
                new RequirementConfig { Item = "FineWood", Amount = 20 },
                new RequirementConfig { Item = "DeerHide", Amount = 8 }
            };

            // Jotunn clones the vanilla prefab named buildSourceName into a new prefab called
            // pieceName. The clone takes its cost, table, category and text from config.
            var wagonPiece = new Jotunn.Entities.CustomPiece(pieceName, buildSourceName, config);
            // The visual is attached before AddPiece, so the registered prefab already carries the
            // wagon mesh.
            AttachVisual(wagonPiece.PiecePrefab, visualPrefab);
            var piece = wagonPiece.PiecePrefab.GetComponent<Piece>();
            if (piece != null)
            {
                // The flag is set only when the cloned prefab has a Piece component.
                piece.m_canBeRemoved = true;
            }
            PieceManager.Instance.AddPiece(wagonPiece);
            Plugin.Log.LogInfo($"Registered {pieceName} using visual {visualName}");
            return true;
        }

        private static string FindBuildPiecePrefabName()
        {
            string[] candidates =
            {
                "piece_wood_floor",
                "wood_floor",
                "piece_stone_floor",
                "stone_floor"
            };

            // Candidates are tried in the listed order. For example, if "piece_wood_floor" is
            // missing from the cache but "wood_floor" exists, the result is "wood_floor".
            string result = candidates.FirstOrDefault(candidate => PrefabManager.Cache.GetPrefab<GameObject>(candidate) != null);
            if (result == null)
            {
                Plugin.Log.LogError("AlvaNex: no neutral vanilla build-piece found: " + string.Join(", ", candidates));
            }
            return result;
        }

        private static Sprite LoadWagonIcon()
        {
            if (_wagonIcon != null)
            {
                return _wagonIcon;
            }

            Assembly assembly = typeof(WagonPiece).Assembly;
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(".Assets.icon.png", System.StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Plugin.Log.LogError("AlvaNex: embedded wagon icon was not found.");
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (MemoryStream memory = new MemoryStream())
            {
                if (stream == null)
                {
                    Plugin.Log.LogError($"AlvaNex: embedded icon stream '{resourceName}' was empty.");
                    return null;
                }

                stream.CopyTo(memory);
                // The 2x2 size is only a starting size, since LoadImage resizes the texture to the
                // decoded image. Mipmaps are off.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!TryLoadImage(texture, memory.ToArray()))
                {
                    // The unused texture is destroyed so a failed decode does not leave it behind.
                    Object.Destroy(texture);
                    Plugin.Log.LogError("AlvaNex: embedded icon could not be decoded.");
                    return null;
                }

                texture.name = "AlvaNexIconTexture";
                // The sprite covers the whole decoded texture, with a centred pivot and 100 pixels
                // per unit.
                _wagonIcon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                _wagonIcon.name = "AlvaNexIcon";
                return _wagonIcon;
            }
        }

        /// <summary>
        /// TryLoadImage first looks for Texture2D's instance LoadImage(byte[]). If that is absent,
        /// it looks for the static ImageConversion.LoadImage(Texture2D, byte[]) in the separate
        /// module. It caches whichever it finds.
        /// </summary>
        private static bool TryLoadImage(Texture2D texture, byte[] bytes)
        {
            if (_loadImage == null)
            {
                _loadImage = typeof(Texture2D).GetMethod("LoadImage", new[] { typeof(byte[]) });
                if (_loadImage == null)
                {
                    System.Type imageConversion = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    if (imageConversion != null)
                    {
                        _loadImage = imageConversion.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                    }
                }
            }

            if (_loadImage == null)
            {
                Plugin.Log.LogError("AlvaNex: Unity image conversion support was not found.");
                return false;
            }

            // The parameter count tells the two forms apart. With one parameter it is an instance
            // call on texture; with two it is a static call that takes texture as its first
            // argument.
            object result = _loadImage.GetParameters().Length == 1
                ? _loadImage.Invoke(texture, new object[] { bytes })
                : _loadImage.Invoke(null, new object[] { texture, bytes });
            // Any result other than a boxed true counts as failure.
            return result is bool loaded && loaded;
        }

        private static void AttachVisual(GameObject functionalPrefab, GameObject source)
        {
            // Instantiating a copy leaves the bundle asset itself unchanged.
            GameObject instance = Object.Instantiate(source);
            instance.name = source.name;
            // SetParent is called with worldPositionStays false, and the local transform is then
            // reset, so the wagon sits exactly at the piece's origin.
            instance.transform.SetParent(functionalPrefab.transform, false);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;

            // The true argument includes inactive children. Every renderer outside the wagon copy,
            // such as the floor's meshes, is hidden, while the floor's colliders and other
            // components stay as they were.
            foreach (Renderer renderer in functionalPrefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.transform.IsChildOf(instance.transform))
                {
                    renderer.enabled = false;
                }
            }
        }

        private static GameObject LoadVisualPrefab(string visualName)
        {
            // Returns null when the bundle is not loaded or has no GameObject with that name, and
            // RegisterWagon treats null as failure.
            return _visualBundle == null ? null : _visualBundle.LoadAsset<GameObject>(visualName);
        }

        private static bool LoadBundle()
        {
            // A bundle loaded earlier is reused, so the open and closed variants share one bundle.
            if (_visualBundle != null)
            {
                return true;
            }

            Assembly assembly = typeof(WagonPiece).Assembly;
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(BundleResourceSuffix, System.StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                Plugin.Log.LogError("AlvaNex: embedded bundle ending with '" + BundleResourceSuffix + "' was not found.");
                return false;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (MemoryStream memory = new MemoryStream())
            {
                if (stream == null)
                {
                    Plugin.Log.LogError($"AlvaNex: embedded bundle stream '{resourceName}' was empty.");
                    return false;
                }
                stream.CopyTo(memory);
                // The whole resource is copied into memory and loaded from that buffer. Both
                // streams are disposed before the null check below.
                _visualBundle = AssetBundle.LoadFromMemory(memory.ToArray());
            }

            if (_visualBundle == null)
            {
                Plugin.Log.LogError("AlvaNex: AssetBundle.LoadFromMemory returned null.");
                return false;
            }

            return true;
        }
    }
}
