/*
 * Builds a small game world around the zipline plug-in and drives it one text command at a time.
 * The constructor registers log listeners, points the config folder at the given directory,
 * creates the plug-in, fills the scene and item database with a pole, three plain items and a
 * grapple, announces them to Jotunn, then creates the local player and camera. Run splits a line
 * into words, dispatches on the first word, and advances the engine one frame, or more for hold
 * and wait. Posts placed by the post command are remembered by name in m_posts, which later
 * commands and State look up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Ziplines.Example
{
    /// <summary>
    /// Plays everything around the plug-in: BepInEx loading it, the game's world with the prefabs the
    /// plug-in looks for, the local player, and the player's keys, one command at a time.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Names given to the post command, mapped to the placed objects; reusing a name replaces
        /// the entry but leaves the earlier object in the world.
        /// </summary>
        private readonly Dictionary<string, GameObject> m_posts = new Dictionary<string, GameObject>();

        public ZiplinesPlugin Plugin { get; }
        public Player Player { get; }
        public PlayerProfile Profile { get; } = new PlayerProfile();
        /// <summary>
        /// Static and set only by the first Host in a process, because listeners are added only
        /// while none exist; later hosts keep the first path.
        /// </summary>
        public static string LogPath { get; private set; }

        /// <summary>Loads the plug-in with its files under <paramref name="folder"/>, then brings the world up.</summary>
        public Host(string folder)
        {
            // BepInEx's part: its log listeners (once a process, as BepInEx has them), the config
            // folder, and the plug-in on an object of its own.
            if (Logger.Listeners.Count == 0)
            {
                LogPath = Path.Combine(folder, "BepInEx", "LogOutput.log");
                Logger.Listeners.Add(new DiskLogListener(LogPath));
                Logger.Listeners.Add(new ConsoleLogListener());
            }
            // Must come before the plug-in is created on the next line, since BaseUnityPlugin's
            // constructor reads Paths.ConfigPath to place the config file.
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ZiplinesPlugin>();

            // The game's part: the world, its prefabs and items, then the moments Jotunn listens for.
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZoneSystem>().m_groundHeight = 32f;
            ZNetScene scene = main.AddComponent<ZNetScene>();
            ObjectDB items = main.AddComponent<ObjectDB>();
            var prefabs = new GameObject("_GamePrefabs");
            // With the parent inactive the templates stay inactive in the hierarchy, while copies
            // made by Instantiate have no parent and so come up active.
            prefabs.SetActive(false);
            scene.m_prefabs.Add(MakePole(prefabs.transform));
            foreach (string name in new[] { "Wood", "LeatherScraps", "Iron" })
            {
                items.m_items.Add(MakeItem(prefabs.transform, name));
            }
            items.m_items.Add(MakeGrapple(prefabs.transform));
            // These calls come only after the pole, items and grapple are registered, so whatever
            // answers them already finds all of those.
            PrefabManager.VanillaPrefabsAvailable();
            PieceManager.ItemsAvailable();

            Player = MakePlayer();
            // Code that asks for the local player finds this object.
            Player.m_localPlayer = Player;
            new GameObject("GameCamera").AddComponent<GameCamera>();
            // The player stands at (0, 32, 0), so facing (1, 0) gives a level look along +x, with
            // the camera 1.8 above at y 33.8.
            Face(1f, 0f);
            Engine.RunFrame();
        }

        private static GameObject MakePole(Transform parent)
        {
            // Named after a game prefab and put on the piece layer, so it can be found and hit
            // like a building piece.
            var pole = new GameObject("wood_pole_log_4") { layer = LayerMask.NameToLayer("piece") };
            pole.transform.SetParent(parent, false);
            var mesh = new Mesh();
            // Two corner vertices are enough for RecalculateBounds to give a 0.3 by 4 by 0.3 box
            // standing on the origin; the collider below, centred at 2 with height 4, covers the
            // same span.
            mesh.SetVertices(new List<Vector3> { new Vector3(-0.15f, 0f, -0.15f), new Vector3(0.15f, 4f, 0.15f) });
            mesh.RecalculateBounds();
            pole.AddComponent<MeshFilter>().sharedMesh = mesh;
            pole.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "wood_pole" };
            BoxCollider box = pole.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 2f, 0f);
            box.size = new Vector3(0.3f, 4f, 0.3f);
            pole.AddComponent<ZNetView>().m_persistent = true;
            pole.AddComponent<Piece>();
            pole.AddComponent<WearNTear>();
            return pole;
        }

        private static GameObject MakeItem(Transform parent, string name)
        {
            var item = new GameObject(name);
            item.transform.SetParent(parent, false);
            item.AddComponent<ItemDrop>();
            // The material takes the lower-cased item name, so LeatherScraps gets a material named
            // leatherscraps.
            item.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name.ToLowerInvariant() };
            return item;
        }

        // A grappling item: its attack throws a projectile whose grapple point draws the rope and has
        // the sound of being reeled in.
        private static GameObject MakeGrapple(Transform parent)
        {
            var sound = new GameObject("sfx_grapple_pull");
            sound.transform.SetParent(parent, false);
            sound.AddComponent<AudioSource>();
            ZSFX sfx = sound.AddComponent<ZSFX>();
            sfx.m_minPitch = 0.9f;
            sfx.m_maxPitch = 1.1f;
            sfx.m_minVol = 0.8f;
            sfx.m_maxVol = 1f;

            var projectile = new GameObject("grapple_projectile");
            projectile.transform.SetParent(parent, false);
            var hook = new GameObject("hook");
            hook.transform.SetParent(projectile.transform, false);
            hook.AddComponent<LineRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "grapple_rope" };
            hook.AddComponent<GrapplingPoint>().m_pullSound = sound;

            GameObject item = MakeItem(parent, "Grapple");
            // The grapple's attack throws the projectile built above, reached through the
            // ItemDrop's shared item data.
            item.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
            return item;
        }

        private static Player MakePlayer()
        {
            var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            // Starts at y 32, the ground height set in the constructor.
            go.transform.position = new Vector3(0f, 32f, 0f);
            go.AddComponent<Rigidbody>();
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.radius = 0.4f;
            go.AddComponent<ZNetView>();
            var visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            Transform rightHand = null;
            foreach (string side in new[] { "Left", "Right" })
            {
                float x = side == "Left" ? -1f : 1f;
                Transform arm = Bone(visual.transform, side + "Arm", new Vector3(0.2f * x, 1.45f, 0f));
                Transform foreArm = Bone(arm, side + "ForeArm", new Vector3(0.3f * x, 0f, 0f));
                // Left runs first and Right last, so rightHand ends as the right hand, at 0.2 +
                // 0.3 + 0.28 = 0.78 to the side and 1.45 up.
                rightHand = Bone(foreArm, side + "Hand", new Vector3(0.28f * x, 0f, 0f));
            }
            go.AddComponent<VisEquipment>().m_rightHand = rightHand;
            return go.AddComponent<Player>();
        }

        private static Transform Bone(Transform parent, string name, Vector3 localPosition)
        {
            var bone = new GameObject(name);
            bone.transform.SetParent(parent, false);
            bone.transform.localPosition = localPosition;
            return bone.transform;
        }

        /// <summary>
        /// An unknown name throws ArgumentException, which Program catches and prints as an error
        /// line.
        /// </summary>
        public GameObject Post(string name) => m_posts.TryGetValue(name, out GameObject post) ? post : throw new ArgumentException("no post called " + name);

        /// <summary>Runs one command, then lets the game go on for a frame; returns what came back.</summary>
        public string Run(string line)
        {
            // A line of only spaces yields no words, and a[0] then throws
            // IndexOutOfRangeException.
            string[] a = Split(line);
            string result = "";
            switch (a[0])
            {
                case "post":
                    GameObject prefab = PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces.Find(p => p.name == ZiplinesPlugin.PostPrefabName);
                    // Words 2 to 4 give the position, so "post A 0 32 5" places post A at (0, 32,
                    // 5).
                    GameObject post = Object.Instantiate(prefab, V(a, 2), Quaternion.identity);
                    m_posts[a[1]] = post;
                    ZiplineAnchor anchor = post.GetComponent<ZiplineAnchor>();
                    // The anchor's local rope point is turned into world coordinates so the output
                    // shows where a rope would attach.
                    result = a[1] + " rope point " + post.transform.TransformPoint(anchor.m_localRopePoint).ToString("F2");
                    break;
                case "at":
                    // Clearing the hover means no post stays targeted after the player is moved
                    // away from it.
                    Player.m_hovering = null;
                    Player.transform.position = V(a, 1);
                    // Zeroing the velocity keeps a moved player from carrying on with the speed it
                    // had.
                    Player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
                    break;
                case "face":
                    Face(F(a[1]), F(a[2]));
                    break;
                case "hover":
                    Player.m_hovering = Post(a[1]);
                    result = Post(a[1]).GetComponent<Hoverable>().GetHoverText();
                    break;
                case "use":
                case "alt":
                    Player.m_hovering = Post(a[1]);
                    // "alt" passes true as the last argument and "use" passes false; both first
                    // set the hover target to the post.
                    result = "Interact: " + Post(a[1]).GetComponent<Interactable>().Interact(Player, false, a[0] == "alt");
                    break;
                case "hold":
                    // The button stays down for the given seconds of frames, then is released;
                    // returning here skips the extra frame at the end of Run.
                    ZInput.SetButton(a[1], true);
                    Frames(F(a[2]));
                    ZInput.SetButton(a[1], false);
                    return "";
                case "press":
                    ZInput.SetButton(a[1], true);
                    Engine.RunFrame();
                    ZInput.SetButton(a[1], false);
                    return "";
                case "jump":
                    Player.m_hovering = null;
                    Player.transform.position = V(a, 1);
                    // Words 1 to 3 are the position and words 4 to 6 the starting velocity.
                    Player.GetComponent<Rigidbody>().linearVelocity = V(a, 4);
                    break;
                case "wait":
                    Frames(F(a[1]));
                    return "";
                case "state":
                    result = State();
                    break;
                case "move":
                    Post(a[1]).transform.position = V(a, 2);
                    break;
                case "destroy":
                    // destroy goes through WearNTear.Remove, whereas vanish below removes the
                    // object through ZNetScene directly.
                    Post(a[1]).GetComponent<WearNTear>().Remove();
                    break;
                case "vanish":
                    ZNetScene.instance.Destroy(Post(a[1]));
                    break;
                case "save":
                    Profile.SaveLogoutPoint();
                    result = "logout point " + Profile.GetLogoutPoint().ToString("F1");
                    break;
                case "set":
                    // The indexer throws KeyNotFoundException for a setting that was never bound.
                    ConfigEntryBase entry = Plugin.Config[new ConfigDefinition(a[1], a[2])];
                    // Text that does not parse for the setting's type leaves the value as it was,
                    // so the result shows the unchanged value.
                    entry.SetSerializedValue(a[3]);
                    result = a[2] + " = " + entry.GetSerializedValue();
                    break;
                case "sync":
                    // One or more settings, as section, key and value each, arrive together.
                    var values = new Dictionary<ConfigDefinition, string>();
                    // Words are taken in threes; one or two words left over at the end are
                    // ignored, so "sync S K 1 S2" sends a single setting.
                    for (int i = 1; i + 2 < a.Length; i += 3)
                    {
                        values[new ConfigDefinition(a[i], a[i + 1])] = a[i + 2];
                    }
                    SynchronizationManager.ReceiveHostValues(Plugin.Config, values);
                    break;
                case "kill":
                    Player.SetHealth(0f);
                    break;
                case "teleport":
                    Player.TeleportTo(Player.transform.position);
                    break;
                case "ward":
                    var ward = new GameObject("guard_stone");
                    ward.transform.position = V(a, 1);
                    // Words 1 to 3 give the ward's position and word 4 its radius.
                    ward.AddComponent<PrivateArea>().m_radius = F(a[4]);
                    break;
                case "wall":
                    var wall = new GameObject("stone_wall") { layer = LayerMask.NameToLayer("piece") };
                    wall.transform.position = V(a, 1);
                    // Words 4 to 6 are the size of the wall's box collider.
                    wall.AddComponent<BoxCollider>().size = V(a, 4);
                    wall.AddComponent<Piece>();
                    break;
                case "ground":
                    ZoneSystem.instance.m_groundHeight = F(a[1]);
                    break;
                default:
                    throw new ArgumentException("unknown command " + a[0]);
            }
            // Every command that ends with break gets exactly one frame, so its effects appear
            // before the next command.
            Engine.RunFrame();
            return result;
        }

        // The player and the camera turn to look level at a point.
        private void Face(float x, float z)
        {
            // The target takes the player's own height, so the look direction is always level.
            Vector3 look = new Vector3(x, Player.transform.position.y, z) - Player.transform.position;
            Quaternion rotation = Quaternion.LookRotation(look, Vector3.up);
            Player.transform.rotation = rotation;
            GameCamera.instance.transform.SetPositionAndRotation(Player.transform.position + Vector3.up * 1.8f, rotation);
        }

        private static void Frames(float seconds)
        {
            // With a fixed step of 0.02, one second gives 50 frames; subtracting 0.001 keeps
            // rounding error such as 50.0000001 from adding a 51st, and zero seconds gives no
            // frames.
            int frames = Mathf.CeilToInt(seconds / Time.fixedDeltaTime - 0.001f);
            for (int i = 0; i < frames; i++)
            {
                Engine.RunFrame();
            }
        }

        // What can be seen of the world: the player, the ropes as drawn, the carried rope, the trolleys,
        // the pulley wheels and the logout point.
        private string State()
        {
            var text = new StringBuilder();
            text.Append("player " + Player.transform.position.ToString("F1") + " velocity " + Player.GetVelocity().ToString("F1"));
            // Checks run in order, so a dead player shows dead, and a rider counts as riding even
            // if also attached.
            text.Append(Player.IsDead() ? " dead" : Player.GetDoodadController() is ZiplineRider ? " riding" : Player.IsAttached() ? " attached" : "");
            foreach (ZiplineRope rope in Object.FindObjectsOfType<ZiplineRope>())
            {
                LineRenderer line = rope.GetComponent<LineRenderer>();
                if (line == null)
                {
                    continue;
                }
                float length = 0f;
                // Segment lengths are summed, so a straight two-point rope gives the distance
                // between its ends and a sagging one gives more.
                for (int i = 1; i < line.positionCount; i++)
                {
                    length += Vector3.Distance(line.GetPosition(i - 1), line.GetPosition(i));
                }
                text.Append("\nrope " + line.GetPosition(0).ToString("F1") + " to " + line.GetPosition(line.positionCount - 1).ToString("F1") +
                    " length " + length.ToString("0.0", CultureInfo.InvariantCulture) + (line.enabled ? " drawn" : " hidden") +
                    " width " + line.widthMultiplier.ToString("0.00", CultureInfo.InvariantCulture));
            }
            // Carried ropes and trolleys are found by name across every Transform in the scene.
            foreach (Transform t in Object.FindObjectsOfType<Transform>())
            {
                LineRenderer carried = t.name == "sylero_zipline_carried_rope" ? t.GetComponent<LineRenderer>() : null;
                if (carried != null && carried.enabled)
                {
                    text.Append("\ncarried rope " + carried.GetPosition(0).ToString("F1") + " to " + carried.GetPosition(carried.positionCount - 1).ToString("F1"));
                }
                if (t.name == "sylero_zipline_trolley")
                {
                    text.Append("\ntrolley " + t.position.ToString("F1"));
                }
            }
            // Destroyed posts compare equal to null in Unity and are left out here.
            foreach (var post in m_posts.Where(p => p.Value != null))
            {
                Vector3 wheel = post.Value.transform.Find("sylero_zipline_gear").forward;
                // The wheel's forward direction is flattened to the horizontal, so only its
                // heading is printed.
                text.Append("\n" + post.Key + " wheel " + new Vector3(wheel.x, 0f, wheel.z).ToString("F2"));
            }
            text.Append("\nlogout point " + Profile.GetLogoutPoint().ToString("F1"));
            return text.ToString();
        }

        /// <summary>
        /// Parses in the invariant culture, so a decimal point is always "."; a word that is not a
        /// number throws FormatException.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads three consecutive words starting at i; too few words throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        // Words split at spaces, with "quoted words" kept together.
        private static string[] Split(string line)
        {
            var words = new List<string>();
            for (int i = 0; i < line.Length;)
            {
                if (line[i] == ' ')
                {
                    i++;
                    continue;
                }
                // A quote opens a quoted word only at the start of a word, so a"b stays one word
                // with its quote.
                bool quoted = line[i] == '"';
                int start = quoted ? i + 1 : i;
                // An unclosed quote runs to the end of the line, as does the last unquoted word.
                int end = line.IndexOf(quoted ? '"' : ' ', start);
                end = end < 0 ? line.Length : end;
                words.Add(line.Substring(start, end - start));
                // Moving past end skips the closing quote or the space, so `post "A B" 1` yields
                // post, A B and 1.
                i = end + 1;
            }
            return words.ToArray();
        }
    }
}
