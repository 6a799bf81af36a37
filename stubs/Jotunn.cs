// Stand-in for Jotunn, the modding library the plug-in is built on, written for this project so the
// plug-in can run without it: cloned and registered prefabs, hammer pieces with their cost, the events
// that say when the game is ready for them, and the host's settings arriving. The host calls the
// moments that Jotunn itself would notice by hooking the game. Only the members that src/, the example
// host and the tests call.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions
{
    // Jotunn's extension methods live here; the plug-in imports the namespace but calls none of them.
    public static class GameObjectExtensions
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    // Nothing here connects to other players, so the version check has no one to compare with.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    // Rides along in a setting's description tags; admin-only settings are the ones the host sends.
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }

    // A piece and its config; the name, description and icon go on the piece at once, the cost once
    // the game's items are there to point at.
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
            Piece = piecePrefab.GetComponent<Piece>();
            Piece.m_name = pieceConfig.Name;
            Piece.m_description = pieceConfig.Description;
            Piece.m_icon = pieceConfig.Icon;
        }

        internal GameObject PiecePrefab { get; }
        internal Piece Piece { get; }
        internal PieceConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_holder;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // The host says the game's prefabs exist.
        public static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Where cloned prefabs are kept: inactive, so none of them ever wakes, and kept across scenes.
        internal Transform Holder
        {
            get
            {
                if (m_holder == null)
                {
                    m_holder = new GameObject("_JotunnPrefabs");
                    m_holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(m_holder);
                }
                return m_holder.transform;
            }
        }

        // A prefab added through here first, then one of the game's networked prefabs or items.
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(name);
            }
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(original, Holder);
            clone.name = name;
            return clone;
        }

        // Registers the prefab with the networked scene, so the game can spawn it by name.
        public void AddPrefab(CustomPrefab customPrefab)
        {
            m_prefabs[customPrefab.Prefab.name] = customPrefab.Prefab;
            if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(customPrefab.Prefab))
            {
                ZNetScene.instance.m_prefabs.Add(customPrefab.Prefab);
            }
        }
    }

    public class PieceManager
    {
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();
        private readonly Dictionary<string, PieceTable> m_tables = new Dictionary<string, PieceTable>();

        public static PieceManager Instance { get; } = new PieceManager();

        public static event Action OnPiecesRegistered;

        public void AddPiece(CustomPiece customPiece)
        {
            m_pieces.Add(customPiece);
        }

        public PieceTable GetPieceTable(string name)
        {
            if (!m_tables.TryGetValue(name, out PieceTable table) || table == null)
            {
                var go = new GameObject(name);
                go.transform.SetParent(PrefabManager.Instance.Holder, false);
                m_tables[name] = table = go.AddComponent<PieceTable>();
            }
            return table;
        }

        // The host says the game's items are loaded: each piece gets its cost from them, joins its
        // table and the networked scene, and then the plug-ins hear that the pieces are registered.
        public static void ItemsAvailable()
        {
            foreach (CustomPiece custom in Instance.m_pieces)
            {
                if (custom.PiecePrefab == null)
                {
                    continue;
                }
                var resources = new List<Piece.Requirement>();
                foreach (RequirementConfig requirement in custom.Config.Requirements)
                {
                    GameObject item = ObjectDB.instance.GetItemPrefab(requirement.Item);
                    if (item != null)
                    {
                        resources.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = requirement.Amount, m_recover = requirement.Recover });
                    }
                }
                custom.Piece.m_resources = resources.ToArray();
                List<GameObject> pieces = Instance.GetPieceTable(custom.Config.PieceTable).m_pieces;
                if (!pieces.Contains(custom.PiecePrefab))
                {
                    pieces.Add(custom.PiecePrefab);
                }
                PrefabManager.Instance.AddPrefab(new CustomPrefab(custom.PiecePrefab, false));
            }
            OnPiecesRegistered?.Invoke();
        }
    }

    public class SynchronizationManager
    {
        public static event EventHandler OnConfigurationSynchronized;

        // The host's values arrive: only the settings this player has and that are marked admin-only
        // take them, then the plug-ins are told.
        public static void ReceiveHostValues(ConfigFile config, IDictionary<ConfigDefinition, string> values)
        {
            foreach (KeyValuePair<ConfigDefinition, string> value in values)
            {
                ConfigEntryBase entry = config.ContainsKey(value.Key) ? config[value.Key] : null;
                if (entry != null && Array.Exists(entry.Description.Tags, tag => tag is ConfigurationManagerAttributes { IsAdminOnly: true }))
                {
                    entry.SetSerializedValue(value.Value);
                }
            }
            OnConfigurationSynchronized?.Invoke(null, EventArgs.Empty);
        }
    }
}
