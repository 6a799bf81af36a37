using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ziplines
{
    /// <summary>
    /// The local player carrying a rope, from taking it until it is tied, put back, or dropped.
    ///
    /// Carrying is one small object: unlike anything spawned over the network, it cannot be
    /// duplicated by, for example, teleporting with it, and nothing hangs around when something
    /// goes wrong. Everything that ends a carry is spelled out in <see cref="Judge"/>, which
    /// makes the rules readable and checkable on their own.
    /// </summary>
    public class RopeCarry : MonoBehaviour
    {
        internal static bool Active;
        internal static ZiplineAnchor From;
        internal static Vector3 FromPoint;
        // How far past the rope's length the player may walk before it runs out, in metres.
        internal const float SlackMetres = 1f;
        internal const float LetGoHoldSeconds = 1f;

        // How often the world is looked at for the post check below: the post is object IO
        // and looking it up by area, so this is throttled. Every other check every frame.
        internal const float SourceCheckInterval = 0.25f;
        // This many frame failures in a row (~half a second of Observe throwing) means the
        // carry is stuck and the rope is dropped. A single failed frame does nothing.
        internal const int FailuresBeforeDrop = 30;

        private static LineRenderer s_line;
        private readonly static Vector3[] s_points = new Vector3[20];
        private static int s_clearanceMask = -1;
        private static ZiplineAnchor s_checkedTarget;
        private static float s_checkedTime;
        private static bool s_checkedOk;
        private static float s_checkedLength;
        private static string s_checkedProblem;
        private static float s_warnTime;

        // The post the rope was taken from is remembered by identity and by ZDOID, so it being
        // removed drops the carry instead of leaving it attached to nothing.
        private static ZDOID s_fromId = ZDOID.None;
        private static bool s_sourceDestroyed;
        // Post checks in a row that found no post at the rope point while its area was loaded.
        private static int s_misses;
        private static float s_nextSourceCheck;

        // The letting-go chord can be the one that took the rope, still held. So it only counts
        // once Use has been let go, and is reset the moment Use comes up or the player is in a
        // radial or a UI.
        private static bool s_useReleased;
        private static float s_holdTime;
        // Frame failures in a row; see FailuresBeforeDrop.
        private static int s_failures;

        // Each failure source is reported once and then muted, so a bug that throws every
        // frame does not bury the log.
        private static bool s_failureLogged;
        private static bool s_lineFailureLogged;

        // Set while a Failed() on the update path runs, cleared at the top of each frame, so
        // the streak counter can tell a frame that threw from one that did not.
        private static bool s_frameFailed;
        // Set once a source check has run this frame; the streak only clears if one has.
        private static bool s_postCheckRan;

        private void Awake()
        {
            GameObject lineObject = new GameObject("sylero_zipline_carried_rope");
            lineObject.transform.SetParent(transform, false);
            s_line = lineObject.AddComponent<LineRenderer>();
            s_line.positionCount = s_points.Length;
            s_line.enabled = false;
        }

        internal static bool IsSource(ZiplineAnchor anchor)
        {
            if (!Active || anchor == null) return false;
            if (From != null && anchor == From) return true;
            // The same 0.4 m tolerance as the post lookup in Observe, so a post found again after
            // unloading still counts as the source.
            // Squared distances are compared, which avoids a square root; 0.4 m becomes 0.16.
            return (anchor.RopePoint - FromPoint).sqrMagnitude <=
                ZiplineRope.EndTolerance * ZiplineRope.EndTolerance;
        }

        /// <summary>
        /// Alt-use on a zipline post: take a rope from it, tie the other end, or put the
        /// rope back. Returns true when the key was handled.
        /// </summary>
        internal static bool AltInteract(ZiplineAnchor anchor, Player player)
        {
            // A rider can't take a rope.
            if (!Active && ZiplineRider.Current != null) return false;
            if (!Active)
            {
                if (player.IsAttached())
                {
                    ZiplinesPlugin.Say(player,
                        "Get up first: you need both hands free to take a rope",
                        "Get up first to take a rope", MessageHud.MessageType.Center);
                    return false;
                }
                if (!PrivateArea.CheckAccess(anchor.transform.position, 0f, true))
                {
                    return false;
                }
                int maxRopes = ZiplinesPlugin.MaxRopesPerPost.Value;
                if (anchor.RopeCount() >= maxRopes)
                {
                    ZiplinesPlugin.Say(player,
                        "This post already holds " + (maxRopes == 1 ? "a rope" :
                            maxRopes + " ropes"), "This post is full",
                        MessageHud.MessageType.Center);
                    return false;
                }
                Begin(anchor);
                ZiplinesPlugin.Say(player,
                    "Rope in hand. Walk to another zipline post (up to " +
                        ZiplinesPlugin.MaxRopeLength.Value.ToString("0") +
                        " m away), hold $KEY_AltPlace and press $KEY_Use. Hold $KEY_Use " +
                        "while looking at nothing to drop it.",
                    "Rope in hand (" + ZiplinesPlugin.MaxRopeLength.Value.ToString("0") +
                        " m) · hold $KEY_Use on nothing to drop",
                    MessageHud.MessageType.Center);
                return true;
            }

            if (IsSource(anchor))
            {
                Stop();
                ZiplinesPlugin.Say(player, "You put the rope back", "Rope put back",
                    MessageHud.MessageType.Center);
                return true;
            }

            // Forces a fresh Check for the tie itself, so a cached "ok" from up to 0.3 s ago
            // cannot tie a rope that is no longer allowed.
            s_checkedTarget = null;
            float length;
            string problem;
            if (!CanTieTo(anchor, out length, out problem))
            {
                ZiplinesPlugin.Say(player, problem, problem, MessageHud.MessageType.Center);
                return false;
            }
            // Ward access is checked at the target as well as at the source, after the rope rules,
            // so a rule problem is reported before a ward refusal.
            if (!PrivateArea.CheckAccess(anchor.transform.position, 0f, true))
            {
                return false;
            }
            ZiplineRope rope = ZiplineRope.Spawn(FromPoint, anchor.RopePoint);
            if (rope == null)
            {
                ZiplinesPlugin.Say(player, "The rope could not be tied (see the BepInEx log)",
                    "The rope could not be tied", MessageHud.MessageType.Center);
                return false;
            }
            // Stop comes only after the spawn succeeded: a failed spawn leaves the rope in hand to
            // try again.
            Stop();
            ZiplinesPlugin.Say(player,
                "Zipline ready: " + length.ToString("0") +
                    " m. Press $KEY_Use at either post to ride.",
                "Zipline ready: " + length.ToString("0") + " m",
                MessageHud.MessageType.Center);
            return true;
        }

        private static void Begin(ZiplineAnchor anchor)
        {
            Active = true;
            From = anchor;
            FromPoint = anchor.RopePoint;
            // The ZDOID copy outlives the anchor object, so SourceRemoved can still tell a removed
            // post from an unloaded one.
            s_fromId = anchor.ZdoId;
            s_misses = 0;
            s_checkedTarget = null;
            s_sourceDestroyed = false;
            // Zero makes the first frame of the carry run the post check at once.
            s_nextSourceCheck = 0f;
            // Use is normally still held from taking the rope, so the let-go chord must wait for a
            // release.
            s_useReleased = false;
            s_holdTime = 0f;
            s_failures = 0;
            // Zero lets the first "rope almost out" warning show immediately.
            s_warnTime = 0f;
            if (s_line != null)
            {
                Visuals.SetupLine(s_line, ZiplinesPlugin.RopeWidth.Value);
                s_line.enabled = true;
            }
        }

        internal static void Stop()
        {
            Active = false;
            From = null;
            s_fromId = ZDOID.None;
            s_misses = 0;
            s_checkedTarget = null;
            s_sourceDestroyed = false;
            s_holdTime = 0f;
            s_failures = 0;
            // Only the carry is ended here; FromPoint is left as it was and is overwritten by the
            // next Begin.
            if (s_line != null) s_line.enabled = false;
        }

        /// <summary>
        /// The post the carried rope ends at is gone for good (not moved): the carry ends,
        /// on the next frame at the latest.
        /// </summary>
        internal static void SourceDestroyed(ZiplineAnchor anchor)
        {
            // IsSource also matches by rope point, so a destroyed post that was found again by
            // position still ends the carry.
            if (!IsSource(anchor)) return;
            s_sourceDestroyed = true;
            From = null;
        }

        /// <summary>
        /// True when the post the carried rope was taken from is definitely gone, from the
        /// copy of its ZDOID (never <see cref="From"/>'s ZDO, which may be stale). A null
        /// ZDOMan here is exit teardown, not a destruction.
        /// </summary>
        private static bool SourceRemoved()
        {
            // A None id means no carry, so it never counts as removed; a null ZDOMan during
            // shutdown must not drop a rope as "gone".
            return !s_fromId.IsNone() && ZDOMan.instance != null &&
                ZDOMan.instance.GetZDO(s_fromId) == null;
        }

        /// <summary>
        /// The post the carried rope was taken from is being unloaded (far away, or the world
        /// is being saved): drop the reference so nothing acts on it while it may not be there.
        /// </summary>
        internal static void SourceUnloaded(ZiplineAnchor anchor)
        {
            // Only the reference is dropped; the carry goes on and the post is found again by
            // FindAt at FromPoint.
            if (Active && From == anchor) From = null;
            // Force a re-check now that the post is searched for by position, not by this
            // object: it may be perfectly fine a moment later.
            s_nextSourceCheck = 0f;
        }

        /// <summary>
        /// Whether the carried rope can be tied to a post, cached for a moment, because the
        /// clearance check is costly and asked about repeatedly for the same post.
        /// </summary>
        internal static bool CanTieTo(ZiplineAnchor target, out float length, out string problem)
        {
            // Only the same post within 0.3 s reuses the result; AltInteract clears
            // s_checkedTarget first, so tying always runs a fresh check.
            if (s_checkedTarget == target && Time.time - s_checkedTime < 0.3f)
            {
                length = s_checkedLength;
                problem = s_checkedProblem;
                return s_checkedOk;
            }
            bool ok = Check(target, out length, out problem);
            s_checkedTarget = target;
            s_checkedTime = Time.time;
            s_checkedOk = ok;
            s_checkedLength = length;
            s_checkedProblem = problem;
            return ok;
        }

        private static bool Check(ZiplineAnchor target, out float length, out string problem)
        {
            problem = null;
            Vector3 a = FromPoint;
            Vector3 b = target.RopePoint;
            length = Vector3.Distance(a, b);
            // Two misses in a row, with the area loaded, count as gone, the same threshold Judge
            // uses.
            if (s_sourceDestroyed || SourceRemoved() ||
                From == null && s_misses >= 2)
            {
                problem = "The post you took this rope from is gone";
                return false;
            }
            // Ropes shorter than 4 m are refused; the clearance check also skips up to 3 m next to
            // each end.
            if (length < 4f)
            {
                problem = "Too close to the other post";
                return false;
            }
            float maxLength = ZiplinesPlugin.MaxRopeLength.Value;
            if (length > maxLength)
            {
                problem = "Too far: " + length.ToString("0") + " m (the rope is " +
                    maxLength.ToString("0") + " m long)";
                return false;
            }
            // Slope is the angle of the straight line between the ends: asin(rise / length). For a
            // 10 m rise over 20 m that is asin(0.5) = 30°. The clamp keeps float error from
            // pushing the ratio past 1, where Asin returns NaN.
            float slope = Mathf.Asin(Mathf.Clamp(Mathf.Abs(b.y - a.y) / length, 0f, 1f)) *
                Mathf.Rad2Deg;
            if (slope > ZiplinesPlugin.MaxSlope.Value)
            {
                problem = "Too steep (" + slope.ToString("0") + "°, max " +
                    ZiplinesPlugin.MaxSlope.Value.ToString("0") + "°)";
                return false;
            }
            int maxRopes = ZiplinesPlugin.MaxRopesPerPost.Value;
            if (target.RopeCount() >= maxRopes)
            {
                problem = "This post has no free rope slots";
                return false;
            }
            // The source is checked again because another rope may have been tied to it while this
            // one was carried.
            if (From != null && From.RopeCount() >= maxRopes)
            {
                problem = "The post you took this rope from has no free rope slots any more";
                return false;
            }
            if (ZiplineRope.Connects(a, b))
            {
                problem = "These posts are already connected";
                return false;
            }
            if (ZiplinesPlugin.RequireClearance.Value &&
                !CheckClearance(new RopePath(a, b, ZiplinesPlugin.RopeSag.Value), out problem))
            {
                return false;
            }
            return true;
        }

        // What a rider's body is checked against, in path terms: this is the same path the
        // riders slide on, so "clear to tie" is exactly "clear for the hang".
        internal static bool CheckClearance(RopePath path, out string problem)
        {
            problem = null;
            // How far below the rope a rider's body hangs, at least 2.3 m.
            float hang = Mathf.Max(ZiplinesPlugin.HangHeight.Value, ZiplinesPlugin.ClearanceHang);
            float length = path.Length;
            // The stretch next to each post is not checked: the posts themselves stand there.
            float endZone = Mathf.Min(3f, length * 0.2f);
            // Samples are at most 1.5 m apart, with at least 4 steps: a 30 m rope gets 20 steps,
            // that is 21 samples.
            int steps = Mathf.Max(4, Mathf.CeilToInt(length / 1.5f));
            // 30 is used as the water level when there is no ZoneSystem.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // -1 marks "not built yet"; the mask is built once and kept.
            if (s_clearanceMask == -1)
            {
                s_clearanceMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "terrain", "vehicle");
            }
            Vector3 previous = Vector3.zero;
            bool hasPrevious = false;
            for (int index = 0; index <= steps; index++)
            {
                float s = length * index / steps;
                Vector3 ropePoint = path.PointAt(s);
                Vector3 body = ropePoint + Vector3.down * hang;
                // A metre above the body's lowest point: the sweep between samples runs here.
                Vector3 sweepPoint = body + Vector3.up * 1f;
                // Samples next to the posts are skipped for ground, water and sweeps, but still
                // become the start of the next sweep.
                if (s >= endZone && s <= length - endZone)
                {
                    float ground;
                    if (Heightmap.GetHeight(body, out ground) && body.y < ground + 0.3f)
                    {
                        problem = "Too low: a rider would hit the ground " +
                            s.ToString("0") + " m along. Raise one end.";
                        return false;
                    }
                    if (body.y < water + 0.3f)
                    {
                        problem = "Too low: a rider would drag through the water " +
                            s.ToString("0") + " m along";
                        return false;
                    }
                    // A sphere is swept from the previous sample to this one; posts and
                    // characters in the way do not count.
                    if (hasPrevious)
                    {
                        Vector3 segment = sweepPoint - previous;
                        float segmentLength = segment.magnitude;
                        // Very short segments are skipped because a direction cannot be normalised
                        // from them.
                        if (segmentLength > 0.01f)
                        {
                            RaycastHit hit;
                            if (Physics.SphereCast(previous, 0.35f, segment / segmentLength,
                                out hit, segmentLength, s_clearanceMask,
                                QueryTriggerInteraction.Ignore) &&
                                hit.collider != null &&
                                hit.collider.GetComponentInParent<ZiplineAnchor>() == null &&
                                hit.collider.GetComponentInParent<Character>() == null)
                            {
                                problem = "Blocked by " + Describe(hit.collider) + " " +
                                    s.ToString("0") + " m along";
                                return false;
                            }
                        }
                    }
                }
                // Updated for every sample, even skipped ones, so the first checked sample sweeps
                // from the end zone.
                previous = sweepPoint;
                hasPrevious = true;
            }
            return true;
        }

        // A readable name for what blocks a rope, for the message: the root of the thing hit,
        // without the "(Clone)" that instances carry.
        private static string Describe(Collider collider)
        {
            Transform root = collider.transform.root;
            string name = root != null ? root.name : collider.name;
            // The check is cut > 0, so a name that begins with "(Clone)" stays whole.
            int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cut > 0) name = name.Substring(0, cut);
            if (collider.GetComponentInParent<Piece>() != null)
            {
                return "a building piece (" + name.Trim() + ")";
            }
            if (collider.gameObject.layer == LayerMask.NameToLayer("terrain"))
            {
                return "the ground";
            }
            return name.Trim();
        }

        internal struct Snapshot
        {
            public bool HasPlayer;
            public bool Dead;
            public bool Teleporting;
            public bool Attached;
            public float Distance;
            public float MaxLength;
            public bool SourceDestroyed;
            // The post the rope was taken from, by identity. Always false when the post
            // has not been looked up this frame (the check is throttled to
            // SourceCheckInterval).
            public bool SourceChecked;
            public bool SourceRemoved;
            public bool SourceLoaded;
            public bool SourceMoved;
            public bool AreaReady;
            public bool AnchorAtPoint;
            public int MissesInARow;
            public bool LetGo;
        }

        /// <summary>Why (or not) a carried rope should end. Kept separate so the rules read directly.</summary>
        internal enum Verdict
        {
            Keep,
            NoPlayer,
            Dead,
            Teleported,
            SourceGone,
            TooFar,
            Attached,
            LetGo,
            SourceMoved,
        }

        /// <summary>
        /// The game's TakeInput check as a delegate, so the letting-go chord does not count
        /// while the player is typing in a chat, a sign or a portal name. Found once; a null
        /// result just means the chord is never blocked by it.
        /// </summary>
        private readonly static Func<Player, bool> s_takeInput = MakeTakeInput();

        private static Func<Player, bool> MakeTakeInput()
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Player), "TakeInput");
                return method != null ? AccessTools.MethodDelegate<Func<Player, bool>>(method) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Whether a carried rope ends now, and why, from the readings alone: the rules need
        /// no rope, no player and no world.
        /// </summary>
        internal static Verdict Judge(Snapshot s)
        {
            if (!s.HasPlayer) return Verdict.NoPlayer;
            if (s.Dead) return Verdict.Dead;
            if (s.Teleporting) return Verdict.Teleported;
            if (s.SourceDestroyed || s.SourceRemoved) return Verdict.SourceGone;
            // Written as !(<=) so a NaN distance counts as too far. With 1 m slack, a 60 m rope
            // drops past 61 m.
            if (!(s.Distance <= s.MaxLength + SlackMetres)) return Verdict.TooFar;
            // Attached comes after TooFar, so sitting down while out of range reports "ran out"
            // and not "let go".
            if (s.Attached) return Verdict.Attached;
            if (s.LetGo) return Verdict.LetGo;
            // The post rules apply only on frames where the throttled check ran; on other frames
            // their fields are defaults.
            if (s.SourceChecked)
            {
                if (s.SourceLoaded && s.SourceMoved) return Verdict.SourceMoved;
                // A missing post counts only in a loaded area, and only after two misses in a row,
                // so one missed lookup during loading does not drop the rope.
                if (!s.SourceLoaded && s.AreaReady && !s.AnchorAtPoint && s.MissesInARow >= 2)
                {
                    return Verdict.SourceGone;
                }
            }
            return Verdict.Keep;
        }

        /// <summary>
        /// The short form for the top line: the player-addressed <see cref="DropMessage"/> says
        /// "You", which reads badly as a status line. Only the four auto-drops get one.
        /// </summary>
        internal static string BriefDropMessage(Verdict verdict, float maxLength)
        {
            switch (verdict)
            {
                case Verdict.Teleported:
                    return "The rope slipped back (no ropes through portals)";
                case Verdict.SourceGone:
                    return "Rope dropped: its post is gone";
                case Verdict.TooFar:
                    return "The rope ran out (" + maxLength.ToString("0") + " m)";
                case Verdict.SourceMoved:
                    return "Rope dropped: its post moved";
                default:
                    return null;
            }
        }

        /// <summary>The line shown with a dropped-rope message; null when there is nothing to say.</summary>
        internal static string DropMessage(Verdict verdict, float maxLength)
        {
            switch (verdict)
            {
                case Verdict.Teleported:
                    return "You can't take a rope through a portal, so it slipped back to the post";
                case Verdict.SourceGone:
                    return "The post you took the rope from is gone, so you dropped the rope";
                case Verdict.TooFar:
                    return "The rope ran out (" + maxLength.ToString("0") + " m) and slipped back to the post";
                case Verdict.Attached:
                    return "You let go of the rope and it slipped back to the post";
                case Verdict.LetGo:
                    return "You let go of the rope and it slipped back to the post";
                case Verdict.SourceMoved:
                    return "The post you took the rope from moved, so you dropped the rope";
                default:
                    return null;
            }
        }

        private static Snapshot Observe(Player player)
        {
            Snapshot s = new Snapshot();
            s.HasPlayer = player != null;
            if (!s.HasPlayer) return s;

            s.MaxLength = ZiplinesPlugin.MaxRopeLength.Value;
            // The distance is measured from the player's position, not the hand, and is the
            // straight line to the rope point.
            s.Distance = Vector3.Distance(player.transform.position, FromPoint);
            s.SourceDestroyed = s_sourceDestroyed;

            // Each of these is guarded on its own, and a failure is treated as "no"; repeated
            // failures end the carry in Update.
            try { s.Dead = player.IsDead(); }
            catch (Exception e) { Failed("dead check", e); }

            try { s.Teleporting = player.IsTeleporting(); }
            catch (Exception e) { Failed("teleport check", e); }

            try { s.Attached = player.IsAttached() || ZiplineRider.Current != null; }
            catch (Exception e) { Failed("attach check", e); }

            try { s.LetGo = HeldUseToLetGo(player); }
            catch (Exception e) { Failed("let-go check", e); }

            // The post is looked up by identity, by ZDOID, and by position, and that last one
            // is a search: it runs a few times a second, while the line is still redrawn
            // every frame.
            if (Time.time >= s_nextSourceCheck)
            {
                // The next check is scheduled before the try, so a throwing check is still
                // throttled.
                s_nextSourceCheck = Time.time + SourceCheckInterval;
                s_postCheckRan = true;
                try
                {
                    // A post that was unloaded is looked up again at the rope point, within a
                    // small tolerance; a post found further off than that has moved.
                    float movedTolerance = ZiplineRope.EndTolerance;
                    // A destroyed Unity object or an invalid anchor is dropped, so the post is
                    // looked up again by position.
                    if (From != null && !From.IsValid) From = null;
                    if (From == null) From = ZiplineAnchor.FindAt(FromPoint, movedTolerance);
                    s.SourceLoaded = From != null;
                    s.SourceRemoved = SourceRemoved();
                    if (s.SourceLoaded)
                    {
                        s.SourceMoved = (From.RopePoint - FromPoint).sqrMagnitude >
                            movedTolerance * movedTolerance;
                        s_misses = 0;
                    }
                    else
                    {
                        // Only count a miss for an area that is actually ready: an area
                        // that is not loaded tells you nothing.
                        s.AreaReady = ZNetScene.instance != null &&
                            ZNetScene.instance.IsAreaReady(FromPoint);
                        // The FindAt above already searched the whole tolerance around the
                        // point and found nothing.
                        s.AnchorAtPoint = false;
                        // An area that is not ready resets the streak, so misses must run back to
                        // back while the area is loaded.
                        s_misses = s.AreaReady ? s_misses + 1 : 0;
                    }
                    s.MissesInARow = s_misses;
                    s.SourceChecked = true;
                }
                catch (Exception e)
                {
                    Failed("post check", e);
                }
            }
            return s;
        }

        /// <summary>
        /// Holding interact while looking at nothing lets go of the rope. Keys held while text
        /// is being typed never count.
        /// </summary>
        private static bool HeldUseToLetGo(Player player)
        {
            // A frame without Use marks it released and restarts the hold, which gates the chord
            // on the key that took the rope.
            if (!(ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")))
            {
                s_useReleased = true;
                s_holdTime = 0f;
                return false;
            }
            // TakeInput is the game's own "may this thing act on the player's input" check:
            // while it says no, a chord built from keys the player is typing with must not
            // count, however long they are held.
            bool inputAllowed = s_takeInput == null || s_takeInput(player);
            bool chord = s_useReleased && inputAllowed && !player.InPlaceMode() &&
                !Hud.InRadial() && !Hud.IsPieceSelectionVisible() &&
                !LookingAtSomethingUsable(player);
            if (!chord)
            {
                s_holdTime = 0f;
                return false;
            }
            s_holdTime += Time.deltaTime;
            // Time held is added up frame by frame, so a one-second hold spans many frames and any
            // break restarts it.
            return s_holdTime >= LetGoHoldSeconds;
        }

        private static bool LookingAtSomethingUsable(Player player)
        {
            GameObject hover = player.GetHoverObject();
            return hover != null &&
                (hover.GetComponentInParent<Interactable>() != null ||
                 hover.GetComponentInParent<Hoverable>() != null);
        }

        private static void Failed(string what, Exception e)
        {
            s_frameFailed = true;
            // s_frameFailed is set before the once-only return, so muted failures still count
            // toward the drop streak.
            if (s_failureLogged) return;
            s_failureLogged = true;
            ZiplinesPlugin.Log.LogWarning("Carried rope " + what +
                " failed (reported once): " + e);
        }

        private void Update()
        {
            if (!Active)
            {
                if (s_line != null && s_line.enabled) s_line.enabled = false;
                return;
            }

            Player player = null;
            // Cleared at the top of the frame, set by Failed() if any of the update-path
            // work fails, so the streak below is honest even though Observe() catches
            // internally and never lets a throw reach here.
            s_frameFailed = false;
            // Throttled frames without a post check neither add to nor clear the streak unless
            // something failed.
            s_postCheckRan = false;
            try
            {
                player = Player.m_localPlayer;
                Verdict verdict = Judge(Observe(player));
                if (verdict != Verdict.Keep)
                {
                    // The length is read before Stop so the message shows the limit that applied.
                    float maxLength = ZiplinesPlugin.MaxRopeLength.Value;
                    Stop();
                    ZiplinesPlugin.Say(player, DropMessage(verdict, maxLength),
                        BriefDropMessage(verdict, maxLength),
                        MessageHud.MessageType.Center);
                    return;
                }
            }
            catch (Exception e)
            {
                Failed("update", e);
            }

            if (s_frameFailed)
            {
                // Genuinely stuck: re-carrying is free, and a rope fixed to nothing,
                // unreadable and uncheckable, is worse than none.
                if (++s_failures >= FailuresBeforeDrop)
                {
                    ZiplinesPlugin.Log.LogWarning("The carried rope's checks kept failing, so " +
                        "the rope was dropped.");
                    Stop();
                    ZiplinesPlugin.Say(player,
                        "Something went wrong with the rope, so you dropped it",
                        "Rope dropped (something went wrong)",
                        MessageHud.MessageType.Center);
                    return;
                }
            }
            else if (s_postCheckRan)
            {
                // Only a frame that actually ran the post check says the world is readable,
                // so the streak clears only then.
                s_failures = 0;
            }

            // With no player, Judge has already ended the carry unless that step threw; then only
            // the streak above applies.
            if (player == null) return;

            try
            {
                float distance = Vector3.Distance(player.transform.position, FromPoint);
                float maxLength = ZiplinesPlugin.MaxRopeLength.Value;
                // Warn before the rope runs out.
                if (distance > maxLength - 10f && Time.time >= s_warnTime)
                {
                    s_warnTime = ZiplinesPlugin.Messages.Value == MessageLevel.All
                        ? Time.time + 3f : float.MaxValue;
                    string warning = "Rope almost out: " +
                        Mathf.Max(0f, maxLength - distance).ToString("0") + " m left";
                    ZiplinesPlugin.Say(player, warning, warning,
                        MessageHud.MessageType.TopLeft);
                }
                DrawCarriedRope(player, distance);
            }
            catch (Exception e)
            {
                // A drawing failure is logged once and does not count toward the drop streak.
                if (s_lineFailureLogged) return;
                s_lineFailureLogged = true;
                ZiplinesPlugin.Log.LogWarning("Drawing the carried rope failed (reported once): " + e);
            }
        }

        private static void DrawCarriedRope(Player player, float distance)
        {
            if (s_line == null) return;
            if (!s_line.enabled) s_line.enabled = true;
            Visuals.RefreshLine(s_line);

            // The fallback hand position is 1.2 m up and 0.25 m forward, used when there is no
            // right-hand bone.
            Vector3 hand = player.transform.position + Vector3.up * 1.2f +
                player.transform.forward * 0.25f;
            VisEquipment equipment = player.GetComponent<VisEquipment>();
            if (equipment != null && equipment.m_rightHand != null)
            {
                hand = equipment.m_rightHand.position;
            }
            // The drawn sag is 8% of the distance, kept between 0.2 and 4 m: 20 m gives 1.6 m. It
            // is for looks only and not the RopePath shape.
            float sag = Mathf.Clamp(distance * 0.08f, 0.2f, 4f);
            int lastPoint = s_points.Length - 1;
            for (int i = 0; i <= lastPoint; i++)
            {
                float t = (float)i / lastPoint;
                s_points[i] = Vector3.Lerp(FromPoint, hand, t) +
                    Vector3.down * (4f * sag * t * (1f - t));
            }
            s_line.SetPositions(s_points);
        }
    }
}
