/*
 * Sets up the zipline mod when BepInEx loads it: it binds host-synced and personal settings, adds
 * the riding components to one persistent helper object, applies the SafeLogout Harmony patches,
 * and registers a post piece cloned from a vanilla pole plus a networked rope prefab once vanilla
 * prefabs exist. The post's cost starts as a comma-separated setting string. ParseRecipe turns it
 * into Jotunn requirements at registration, and ApplyPostRecipe later resolves it to real ObjectDB
 * items whenever the setting changes, host settings arrive or pieces register. FileLog keeps
 * detail lines out of the console, and Say shows player messages according to the Messages
 * setting.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Ziplines
{
    // Writes a line to LogOutput.log, and only there: not to the BepInEx console window. Finds BepInEx's
    // own file log once and keeps it.
    internal static class FileLog
    {
        /// <summary>
        /// BepInEx's disk log listener, found on the first call; stays null if none is registered.
        /// </summary>
        private static DiskLogListener s_disk;
        /// <summary>
        /// Set before the search, so the listener list is scanned at most once, even when no disk
        /// listener exists or the search throws.
        /// </summary>
        private static bool s_looked;

        internal static void Info(ManualLogSource src, string msg)
        {
            try
            {
                if (!s_looked)
                {
                    s_looked = true;
                    foreach (ILogListener l in Logger.Listeners)
                        if (l is DiskLogListener dl)
                        {
                            s_disk = dl;
                            break;
                        }
                }
                // Handing the event straight to the disk listener skips Logger's other listeners,
                // so the console window never gets the line.
                if (s_disk != null)
                {
                    s_disk.LogEvent(src, new LogEventArgs(msg, LogLevel.Info, src));
                    return;
                }
            }
            catch (Exception) { }

            // Fallback when no disk listener was found or writing to it threw. Both blocks swallow
            // exceptions, so logging can never break the caller.
            try { if (src != null) src.LogDebug(msg); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Jotunn compares this mod's version between players at Minor strictness and expects every
    /// player to have it.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class ZiplinesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnDestroy removes only this mod's patches.
        /// </summary>
        public const string Guid = "sylero.Ziplines";
        public const string ModName = "Ziplines";
        public const string Version = "1.0.11";

        public const string PostPrefabName = "sylero_zipline_post";
        public const string RopePrefabName = "sylero_zipline_rope";

        /// <summary>
        /// Set first thing in Awake; DropOldSetting's error path already relies on it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ZiplinesPlugin Instance;

        /// <summary>
        /// Host settings, bound through Synced in BindConfig; they stay null until Awake has run.
        /// </summary>
        internal static ConfigEntry<float> MaxRopeLength;
        internal static ConfigEntry<float> MaxSlope;
        internal static ConfigEntry<int> MaxRopesPerPost;
        internal static ConfigEntry<bool> RequireClearance;
        internal static ConfigEntry<string> PostRecipe;
        internal static ConfigEntry<float> RopeSag;

        internal static ConfigEntry<float> MaxSpeed;
        internal static ConfigEntry<float> Gravity;
        internal static ConfigEntry<float> AutoPullSpeed;
        internal static ConfigEntry<float> PullSpeed;
        internal static ConfigEntry<float> PullStamina;
        internal static ConfigEntry<float> BrakeStrength;
        internal static ConfigEntry<bool> AutoBrake;
        internal static ConfigEntry<float> ArrivalSpeed;

        /// <summary>
        /// Personal settings, bound through Own; Say checks Messages for null in case it runs
        /// before binding.
        /// </summary>
        internal static ConfigEntry<string> RideAnimation;
        internal static ConfigEntry<float> HangHeight;
        internal static ConfigEntry<float> RopeWidth;
        internal static ConfigEntry<bool> GrabOnTouch;
        internal static ConfigEntry<MessageLevel> Messages;
        internal static ConfigEntry<bool> RideSound;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> GroundAfterLogout;

        private static GameObject s_container;
        /// <summary>
        /// The registered post prefab, set only after AddPiece succeeds; ApplyPostRecipe does
        /// nothing while it is null.
        /// </summary>
        private static GameObject s_post;
        // The post cost last written to the log, so the same cost isn't logged again.
        private static string s_appliedRecipe;

        private Harmony m_harmony;

        // Least distance from the rope down to a rider's feet that the clearance check counts with; also
        // the default Hang height.
        internal const float ClearanceHang = 2.3f;

        private const string HostNote = "Set by the host.";
        private const string OwnNote = "Each player's own setting.";

        // One status line, shown the way the player wants: not at all, as a few words in the top-left
        // corner, or as the full text in the middle of the screen.
        internal static void Say(Player player, string full, string brief, MessageHud.MessageType fullType = MessageHud.MessageType.Center)
        {
            // Messages is null until BindConfig has run, so early calls are silently dropped.
            if (player == null || Messages == null) return;

            switch (Messages.Value)
            {
                case MessageLevel.Off:
                    return;
                // All shows only the full text, with the caller's message type; the brief text is
                // ignored.
                case MessageLevel.All:
                    if (!string.IsNullOrEmpty(full))
                        player.Message(fullType, full);
                    break;
                // Short, or any other value, takes this branch: only the brief text is shown,
                // always top-left.
                default:
                    if (!string.IsNullOrEmpty(brief))
                        player.Message(MessageHud.MessageType.TopLeft, brief);
                    break;
            }
        }

        private void Awake()
        {
            // Log must be set before DropOldSetting, whose catch block writes to it.
            Instance = this;
            Log = Logger;

            BindConfig();
            // An old setting the mod no longer reads. Without this, it would stay at the bottom of
            // BepInEx's config file.
            DropOldSetting(Config, "3 - Look and feel", "Show hints");
            // Saving now writes the file without the dropped line and with any newly bound entries
            // and their descriptions.
            Config.Save();

            // The helper survives scene changes, so the three components on it live for the whole
            // game session.
            var host = new GameObject("sylero_Ziplines_Helper");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<RopeCarry>();
            host.AddComponent<RideVisuals>();
            host.AddComponent<RopeGrab>();

            m_harmony = new Harmony(Guid);
            // Only the patches declared in the SafeLogout class are applied.
            m_harmony.PatchAll(typeof(SafeLogout));

            // RegisterPrefabs unsubscribes itself, so the post and rope are built only once even
            // if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
            // A host sync or a local edit can change the cost at any time, and each reapplies it;
            // both handlers stay subscribed for the session.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyPostRecipe();
            PostRecipe.SettingChanged += (s, e) => ApplyPostRecipe();
            // Once the pieces are registered, the post's cost is set again.
            PieceManager.OnPiecesRegistered += ApplyPostRecipe;

            // The full line goes to LogOutput.log only; the next line is the short console notice.
            FileLog.Info(Log, ModName + " " + Version + " loaded.");
            Log.LogInfo(ModName + " " + Version + " loaded (details in LogOutput.log).");
        }

        private void OnDestroy()
        {
            // Null if Awake stopped before creating Harmony.
            if (m_harmony != null)
                m_harmony.UnpatchSelf();
        }

        // Tell the two groups apart in the settings window, by their own line in the description.
        private static string WithNote(string description, string note)
        {
            // The Contains check keeps the note from being appended twice when a description
            // already ends with it.
            return description.Contains(note) ? description : description + " " + note;
        }

        // Host settings: admin-only, so only an admin can change them, and Jotunn's config sync sends them
        // to every player.
        private ConfigEntry<T> Synced<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // Jotunn treats IsAdminOnly entries as server-controlled: the host's values overwrite
            // each client's after synchronization.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            return Config.Bind(section, key, value, new ConfigDescription(
                WithNote(description, HostNote), range, admin));
        }

        // Personal: each player sets their own values, nothing is synced and nothing is admin-only.
        private ConfigEntry<T> Own<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // No attributes are passed, so Jotunn neither syncs nor locks these entries.
            return Config.Bind(section, key, value, new ConfigDescription(
                WithNote(description, OwnNote), range));
        }

        // Strips a setting that the file still carries but the mod no longer reads. BepInEx keeps the
        // file's unbound lines in a dictionary of its own and writes them back out, so a dropped setting
        // otherwise stays in the file forever.
        private static void DropOldSetting(ConfigFile cfg, string section, string key)
        {
            try
            {
                // Reflection on the property name: if BepInEx has no such property, prop is null
                // and the null-conditional calls below do nothing.
                var prop = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var dict = prop?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
                // ConfigDefinition compares by section and key; removing a key that is not there
                // is a no-op.
                dict?.Remove(new ConfigDefinition(section, key));
            }
            catch (Exception e)
            {
                // A failure only leaves the old line in the file, so it is logged at debug level
                // and loading goes on.
                Log.LogDebug("Removing the old setting " + key + " failed: " + e.Message);
            }
        }

        private void BindConfig()
        {
            // AcceptableValueRange makes BepInEx clamp out-of-range values, such as one typed into
            // the file as 1000, to the bounds.
            MaxRopeLength = Synced("1 - Rules", "Max rope length", 150f,
                "Longest rope you can tie between two posts, in metres. Ropes over about 250 m may not show from the far end.",
                new AcceptableValueRange<float>(10f, 400f));
            MaxSlope = Synced("1 - Rules", "Max slope", 60f,
                "Steepest rope allowed, in degrees from horizontal.",
                new AcceptableValueRange<float>(10f, 80f));
            MaxRopesPerPost = Synced("1 - Rules", "Max ropes per post", 4,
                "How many ropes one post can hold.",
                new AcceptableValueRange<int>(1, 8));
            // The 2.3 m in the text is ClearanceHang; the description must be edited by hand if
            // that constant changes.
            RequireClearance = Synced("1 - Rules", "Require clearance", true,
                "Refuse ropes where a rider would scrape the ground, water, trees, rocks or buildings on the way. The check counts a rider's feet at least 2.3 m below the rope (more if the player tying it has a bigger Hang height), so a player with a short Hang height can't tie a rope that drags others along the ground.");
            // Example: 0.02 on a 60 m rope sags 1.2 m in the middle.
            RopeSag = Synced("1 - Rules", "Rope sag", 0.02f,
                "How much a new rope sags in the middle, as a share of its length (0.02 = 2 m on a 100 m rope). Ropes already tied keep the sag they were tied with, also when their post is moved.",
                new AcceptableValueRange<float>(0f, 0.1f));
            // Parsed by ParseRecipe; item names are checked only later, against ObjectDB, in
            // ApplyPostRecipe.
            PostRecipe = Synced("1 - Rules", "Post recipe", "Wood:8,LeatherScraps:4,Iron:2",
                "Cost of one zipline post, as Item:Amount pairs separated by commas.");

            MaxSpeed = Synced("2 - Riding", "Max speed", 20f,
                "Top speed on the rope, in metres per second (20 m/s = 72 km/h).",
                new AcceptableValueRange<float>(4f, 40f));
            Gravity = Synced("2 - Riding", "Gravity", 1f,
                "How strongly a downhill rope speeds you up. 1 = real gravity.",
                new AcceptableValueRange<float>(0.2f, 3f));
            // At 0 nothing keeps a rider moving uphill but pulling.
            AutoPullSpeed = Synced("2 - Riding", "Crawl speed", 0f,
                "Minimum speed towards the far post, in m/s, so you arrive even without pulling. 0 = off: uphill you hold Forward to pull yourself up, and when you stop pulling you slide back down.",
                new AcceptableValueRange<float>(0f, 6f));
            PullSpeed = Synced("2 - Riding", "Pull speed", 4f,
                "Speed, in m/s, when you hold Forward to pull yourself along the rope, hand over hand (also uphill).",
                new AcceptableValueRange<float>(0f, 10f));
            PullStamina = Synced("2 - Riding", "Pull stamina per second", 6f,
                "Stamina used per second while pulling yourself along.",
                new AcceptableValueRange<float>(0f, 50f));
            BrakeStrength = Synced("2 - Riding", "Brake strength", 10f,
                "How fast Backward (or Block) slows you down, in m/s per second.",
                new AcceptableValueRange<float>(1f, 40f));
            AutoBrake = Synced("2 - Riding", "Auto-brake at the end", true,
                "Slow down automatically before the far post so you don't slam into it.");
            // The arrival speed the rider gets is the larger of this value and Crawl speed, as the
            // description says.
            ArrivalSpeed = Synced("2 - Riding", "Arrival speed", 3f,
                "Speed, in m/s, that the auto-brake slows you to before the far post. Only used while Auto-brake at the end is on. If Crawl speed is higher, you arrive at the crawl speed instead.",
                new AcceptableValueRange<float>(0.5f, 10f));

            // AcceptableValueList limits the entry to these five strings.
            RideAnimation = Own("3 - Look and feel", "Ride animation", "hang",
                "Body pose while riding. hang = hanging from the trolley's handle with both arms up, repell = the grappling hook's rappel pose, grappling = arms forward, attach_chair = sitting as on a chairlift, none = no pose.",
                new AcceptableValueList<string>("hang", "repell", "grappling", "attach_chair", "none"));
            // The default equals the clearance constant, so by default the rider hangs exactly as
            // low as the clearance check assumes.
            HangHeight = Own("3 - Look and feel", "Hang height", ClearanceHang,
                "Distance from the rope down to your feet while riding, in metres. The trolley's handle hangs where your hands reach.",
                new AcceptableValueRange<float>(1.2f, 3f));
            RopeWidth = Own("3 - Look and feel", "Rope thickness", 0.05f,
                "Thickness of the drawn rope, in metres.",
                new AcceptableValueRange<float>(0.01f, 0.2f));
            GrabOnTouch = Own("4 - Controls", "Grab the rope in mid-air", true,
                "Jump or fall into a zipline rope and you catch it and ride on in the direction you were going. Turn off to only get on at a post.");
            GroundAfterLogout = Own("4 - Controls", "Log back in on the ground", true,
                "If you log out, quit or the game saves while you ride a zipline, the place you come back to on your next login is a spot on the ground by a post of that rope, not the point in the air where you hung, so you don't fall when you come back. Off: the game keeps the point where you hung, as before.");
            Messages = Own("3 - Look and feel", "Messages", MessageLevel.Short,
                "Short: a few words in the top-left corner, for what you did or what went wrong, and the controls on your first ride. All: the full help in the middle of the screen, and the controls each time you ride. Off: no messages.");
            RideSound = Own("3 - Look and feel", "Ride sound", true,
                "Play the rope sound while riding.");
            SoundVolume = Own("3 - Look and feel", "Ride sound volume", 0.7f,
                "Volume of the ride sound. Changes apply while you ride.",
                new AcceptableValueRange<float>(0f, 1f));
        }

        internal static GameObject Container
        {
            get
            {
                // Unity's null check is also true for a destroyed object, so a destroyed holder
                // would be recreated here.
                if (s_container == null)
                {
                    // Inactive holder for the mod's own prefabs, kept across scenes.
                    s_container = new GameObject("sylero_Ziplines_Prefabs");
                    DontDestroyOnLoad(s_container);
                    // Inactive, so prefabs parented under it are never awake as live objects in
                    // the scene.
                    s_container.SetActive(false);
                }
                return s_container;
            }
        }

        // Builds the zipline post from a vanilla log pole, puts it in the hammer's menu and registers the
        // networked rope prefab.
        private void RegisterPrefabs()
        {
            try
            {
                string source = null;
                // Tried in order; the first pole the game has becomes the clone source.
                string[] candidates = { "wood_pole_log_4", "wood_pole_log", "wood_pole2" };
                foreach (string c in candidates)
                {
                    if (PrefabManager.Instance.GetPrefab(c) != null)
                    {
                        source = c;
                        break;
                    }
                }

                if (source == null)
                {
                    Log.LogError("Could not find a vanilla pole to build the zipline post from. The post is not added.");
                    return;
                }

                // Jotunn copies the vanilla pole under the new name, so the game's own pole is
                // left unchanged.
                var prefab = PrefabManager.Instance.CreateClonedPrefab(PostPrefabName, source);
                if (prefab == null)
                {
                    Log.LogError("Cloning " + source + " failed. The zipline post is not added.");
                    return;
                }

                // DecoratePost adds the post's look and returns the rope attach point in the
                // prefab's local space, which the anchor stores.
                Vector3 ropePoint = Visuals.DecoratePost(prefab);
                // A post doesn't hold up other building pieces.
                var wearNTear = prefab.GetComponent<WearNTear>();
                // Without this, other pieces could take their support from the post.
                if (wearNTear != null) wearNTear.m_supports = false;
                var anchor = prefab.AddComponent<ZiplineAnchor>();
                anchor.m_localRopePoint = ropePoint;

                var config = new PieceConfig();
                config.Name = "Zipline post";
                config.Description = "A log post with an iron pulley. Shift+E takes a rope to another post, E rides it.";
                config.PieceTable = PieceTables.Hammer;
                config.Category = PieceCategories.Misc;
                config.CraftingStation = CraftingStations.Workbench;
                config.Icon = LoadIcon();
                // Uses the cost at registration time; ApplyPostRecipe later replaces the piece's
                // resources with items resolved from ObjectDB.
                config.Requirements = ParseRecipe(PostRecipe.Value);

                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
                // Only now can ApplyPostRecipe find the post.
                s_post = prefab;

                var ropePrefab = new GameObject(RopePrefabName);
                // Parented under the inactive Container so the prefab itself never wakes as a
                // scene object.
                ropePrefab.transform.SetParent(Container.transform, false);
                var znv = ropePrefab.AddComponent<ZNetView>();
                // Persistent keeps rope objects in the saved world; distant flags them so the game
                // keeps them even when the player is far away.
                znv.m_persistent = true;
                znv.m_distant = true;
                znv.m_type = ZDO.ObjectType.Default;
                ropePrefab.AddComponent<ZiplineRope>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(ropePrefab, false));

                FileLog.Info(Log, "Zipline post built from " + source + "; rope point at " + ropePoint.ToString("F2"));
            }
            catch (Exception e)
            {
                Log.LogError("Registering the zipline pieces failed: " + e);
            }
            finally
            {
                // In finally, so the handler comes off even when building fails, and a failed
                // attempt is not retried.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            }
        }

        private static RequirementConfig[] ParseRecipe(string recipe)
        {
            // Example: "Wood:8, Stone:x,Iron:0,Resin" keeps only Wood 8; Stone fails to parse,
            // Iron is below 1 and Resin has no amount. Duplicate items stay as separate entries.
            var list = new List<RequirementConfig>();

            if (!string.IsNullOrEmpty(recipe))
            {
                foreach (string part in recipe.Split(','))
                {
                    string[] kv = part.Split(':');
                    // A part without exactly one colon, such as "Resin" or "a:b:c", is skipped.
                    if (kv.Length != 2)
                        continue;

                    if (!int.TryParse(kv[1].Trim(), out int amount) || amount < 1)
                        continue;

                    list.Add(new RequirementConfig { Item = kv[0].Trim(), Amount = amount, Recover = true });
                }
            }

            // An empty or fully invalid setting still gives the post a cost of 8 Wood.
            if (list.Count == 0)
                list.Add(new RequirementConfig { Item = "Wood", Amount = 8, Recover = true });

            return list.ToArray();
        }

        // Puts the configured cost on the post's Piece component. Runs when the setting changes, the host's
        // settings arrive or the pieces are registered; until ObjectDB has its items it does nothing.
        internal static void ApplyPostRecipe()
        {
            try
            {
                // Early calls, before registration or before a world is loaded, just return; a
                // later trigger applies the cost.
                if (s_post == null || PostRecipe == null || ObjectDB.instance == null)
                    return;
                // Wood missing means ObjectDB has no items yet. The check also guarantees the
                // 8-Wood fallback below can be built.
                if (ObjectDB.instance.GetItemPrefab("Wood") == null)
                    return;

                var piece = s_post.GetComponent<Piece>();
                if (piece == null)
                    return;

                // Names that parse but match no item are dropped here with a warning, unlike in
                // ParseRecipe.
                var reqs = new List<Piece.Requirement>();
                foreach (var cfg in ParseRecipe(PostRecipe.Value))
                {
                    var r = MakeRequirement(cfg.Item, cfg.Amount);
                    if (r != null)
                        reqs.Add(r);
                    else
                        Log.LogWarning("Post recipe: there is no item called \"" + cfg.Item + "\", so it is left out.");
                }
                if (reqs.Count == 0)
                    reqs.Add(MakeRequirement("Wood", 8)); // "Wood" existence was checked above

                // Replaces the whole array, so removed items vanish from the cost too.
                piece.m_resources = reqs.ToArray();

                // Built from the prefab names, e.g. "Wood 8, LeatherScraps 4, Iron 2"; comparing
                // it with the last summary keeps repeated triggers out of the log.
                string summary = string.Join(", ", reqs.ConvertAll(r => r.m_resItem.name + " " + r.m_amount).ToArray());
                if (summary != s_appliedRecipe)
                {
                    s_appliedRecipe = summary;
                    FileLog.Info(Log, "Zipline post cost: " + summary);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Setting the zipline post's cost failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null for an unknown item or a prefab without ItemDrop. It reads
        /// ObjectDB.instance without a check, so callers must know it exists.
        /// </summary>
        private static Piece.Requirement MakeRequirement(string item, int amount)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(item);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
                return null;
            return new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true };
        }

        private static Sprite LoadIcon()
        {
            try
            {
                // The Type overload prefixes the resource name with ZiplinesPlugin's namespace, so
                // the embedded file must sit in that namespace.
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(ZiplinesPlugin), "icon.png");
                if (stream == null)
                    return null;

                // Read can return fewer bytes than asked, so it loops; a return of 0 or less ends
                // the loop on a short stream rather than spinning.
                var bytes = new byte[stream.Length];
                int off = 0;
                while (off < bytes.Length)
                {
                    int n = stream.Read(bytes, off, bytes.Length - off);
                    if (n <= 0) break;
                    off += n;
                }

                // The 2x2 size is temporary; LoadImage resizes the texture to the PNG's real size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.LoadImage(bytes);
                tex.name = "sylero_zipline_icon";
                // The sprite covers the whole texture, with its pivot in the centre.
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch (Exception e)
            {
                // Without an icon the piece is still added, just with no picture.
                Log.LogWarning("Could not load the zipline icon: " + e.Message);
                return null;
            }
        }
    }
}
