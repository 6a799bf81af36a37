using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Ziplines
{
    /// <summary>
    /// The zipline post: the piece that holds a rope, and where you put the end of one down.
    /// </summary>
    public class ZiplineAnchor : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>The point the rope is tied at, on the post, in the piece's own space.</summary>
        public Vector3 m_localRopePoint = new Vector3(0f, 4.4f, 0f);

        private ZNetView m_nview;
        private ZDOID m_zdoid = ZDOID.None;
        private WearNTear m_wearNTear;
        private bool m_registered;
        private Vector3 m_knownPoint;

        internal static readonly List<ZiplineAnchor> All = new List<ZiplineAnchor>();

        private static readonly List<ZiplineRope> s_ropes = new List<ZiplineRope>();
        private static readonly List<ZiplineRope> s_toRemove = new List<ZiplineRope>();
        private static readonly List<ZiplineRope> s_count = new List<ZiplineRope>();
        private static readonly StringBuilder s_text = new StringBuilder();
        private static readonly List<ZiplineRope> s_moved = new List<ZiplineRope>();
        private static readonly List<ZiplineRope> s_aim = new List<ZiplineRope>();

        /// <summary>The rope is held on the post in world space; this is how to say where.</summary>
        internal Vector3 RopePoint
        {
            get { return transform.TransformPoint(m_localRopePoint); }
        }

        /// <summary>The post's own id, which is what the network knows it by.</summary>
        internal ZDOID ZdoId
        {
            get { return m_zdoid; }
        }

        /// <summary>Whether this post is registered and has a valid network view.</summary>
        internal bool IsValid
        {
            get { return m_registered && m_nview != null && m_nview.IsValid(); }
        }

        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            All.Add(this);
            m_registered = true;
            m_zdoid = m_nview.GetZDO().m_uid;
            m_wearNTear = GetComponent<WearNTear>();
            if (m_wearNTear != null)
            {
                m_wearNTear.m_onDestroyed += OnPostDestroyed;
            }
            // Remember where the rope point starts, so a later move can be noticed.
            m_knownPoint = RopePoint;
        }

        /// <summary>
        /// Called after the piece has been moved; checks its ropes against the new place.
        /// </summary>
        public void OnRedecorateAfter(object previous)
        {
            CheckMoved();
        }

        /// <summary>
        /// Follow the post's rope ends to where the post is now, or take down a rope that no
        /// longer fits there. Does nothing when the post has not been moved.
        /// </summary>
        private void CheckMoved()
        {
            if (!m_registered || m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            Vector3 now = RopePoint;
            // A move under 5 cm is ignored, so small jitter from rounding or physics never re-ties
            // or drops ropes; the threshold is compared squared to avoid a square root.
            if ((now - m_knownPoint).sqrMagnitude < 0.05f * 0.05f)
            {
                return;
            }
            // The old point is kept because ropes are found by the end they had before the move;
            // after this line m_knownPoint already holds the new place, so a second call in the
            // same frame sees no move.
            Vector3 was = m_knownPoint;
            m_knownPoint = now;
            // A rope being carried from this post has its start point moved even on a copy that
            // does not own the post, so the carried end follows what the player sees.
            if (RopeCarry.Active && RopeCarry.From == this)
            {
                RopeCarry.FromPoint = now;
            }
            if (!m_nview.IsOwner())
            {
                // Only one copy of the post holds the ropes and checks them.
                return;
            }
            // Collect first: moving or removing a rope changes this list.
            s_moved.Clear();
            foreach (ZiplineRope rope in ZiplineRope.All)
            {
                // Ropes are matched by end position within 0.40 m, not by post id, so a rope whose
                // end lies near the old point counts as tied here.
                if (rope != null && rope.Path != null && rope.Path.HasEnd(was, ZiplineRope.EndTolerance))
                {
                    s_moved.Add(rope);
                }
            }
            foreach (ZiplineRope rope in s_moved)
            {
                Vector3 other = rope.Path.OtherEnd(was);
                float sag = rope.SagFactor;
                // The rope is checked with the sag it was tied with; note when that differs from
                // the current setting, a few times per run at most.
                if (s_sagLogged < 3 && Mathf.Abs(sag - ZiplinesPlugin.RopeSag.Value) > 0.0005f)
                {
                    s_sagLogged++;
                    ZiplinesPlugin.Log.LogInfo("A moved post's rope is checked with the sag it was tied with (" +
                        sag.ToString("0.000") + "), not the current Rope sag setting (" +
                        ZiplinesPlugin.RopeSag.Value.ToString("0.000") + ")." +
                        (s_sagLogged >= 3 ? " (No more of these in the log.)" : ""));
                }

                // A rope that still fits is kept with its far end where it was; only the end at
                // the old point is moved to the new one.
                if (Fits(now, other, sag, out string problem))
                {
                    rope.MoveEnd(was, now);
                    continue;
                }
                // A rope that no longer fits cannot be left hanging from the moved post.
                rope.DestroyRope();
                ZiplinesPlugin.Log.LogInfo("A moved zipline post's rope no longer fits and was taken down: " + problem +
                    " (rope sag " + sag.ToString("0.000") + ")");
                Player player = Player.m_localPlayer;
                // Only a local player within 40 m of the new point is told; the log line is
                // written either way.
                if (player != null && (player.transform.position - now).magnitude < 40f)
                {
                    ZiplinesPlugin.Say(player, "A rope from the moved post was taken down: " + problem, "Rope taken down: " + problem, MessageHud.MessageType.Center);
                }
            }
            // Cleared again so the shared list holds no rope references between calls.
            s_moved.Clear();
        }

        // How many times this run the moved-post check has noted that a rope's sag differs from
        // the current setting; capped at three.
        private static int s_sagLogged = 0;
        private Transform m_gear;
        private float m_nextAim;

        /// <summary>
        /// Whether a rope with this much sag can be tied between two points: far enough
        /// apart, no longer than the rope, not too steep, with nothing in the way along it. Used
        /// both where a rope is put down and where a post is moved. On failure, <paramref name="problem"/>
        /// says why, in the words shown to the player.
        /// </summary>
        internal static bool Fits(Vector3 a, Vector3 b, float sag, out string problem)
        {
            problem = null;
            float distance = Vector3.Distance(a, b);
            // Closer than 4 m between the two points is rejected before the length check.
            if (distance < 4f)
            {
                problem = "too close to the other post";
                return false;
            }
            float limit = ZiplinesPlugin.MaxRopeLength.Value;
            if (distance > limit)
            {
                problem = "too far (" + distance.ToString("0") + " m, the rope is " + limit.ToString("0") + " m)";
                return false;
            }
            // The slope is the angle of the straight line between the points, not of the sagging
            // rope: for a 20 m rope with a 10 m drop, asin(10 / 20) gives 30°. The clamp keeps
            // Asin defined when rounding puts the ratio just over 1.
            float slope = Mathf.Asin(Mathf.Clamp(Mathf.Abs(b.y - a.y) / distance, 0f, 1f)) * Mathf.Rad2Deg;
            if (slope > ZiplinesPlugin.MaxSlope.Value)
            {
                problem = "too steep (" + slope.ToString("0") + "°)";
                return false;
            }
            // Clearance is only tested when the setting asks for it, and is tested along the
            // sagging path, so a larger sag can fail where a tight rope would pass.
            if (ZiplinesPlugin.RequireClearance.Value &&
                !RopeCarry.CheckClearance(new RopePath(a, b, sag), out string blocked))
            {
                // A blocker's reason is lowered so it reads as the end of the player's sentence.
                problem = string.IsNullOrEmpty(blocked) ? "something is in the way" : blocked.ToLowerInvariant();
                return false;
            }
            return true;
        }

        private void Update()
        {
            // Both the move check and the wheel aim run at most every half second, not every
            // frame.
            if (!m_registered || Time.time < m_nextAim)
            {
                return;
            }
            // Set before the work, so a throw below still waits the full interval before the next
            // try.
            m_nextAim = Time.time + 0.5f;
            // The two jobs fail independently.
            try
            {
                CheckMoved();
            }
            catch (Exception moveEx)
            {
                ZiplinesPlugin.Log.LogDebug("Moved post check failed: " + moveEx.Message);
            }
            try
            {
            if (m_gear == null)
            {
                // The wheel is looked up by its child name once and then kept; while it is missing
                // the lookup is repeated each interval.
                m_gear = transform.Find("sylero_zipline_gear");
            }
            if (m_gear == null)
            {
                return;
            }
            Vector3 from = RopePoint;
            Vector3 toward = Vector3.zero;
            // While the player carries a rope from this post, the wheel points at the player and
            // is turned every 0.1 s so it follows them smoothly.
            if (RopeCarry.IsSource(this) && Player.m_localPlayer != null)
            {
                toward = Player.m_localPlayer.transform.position - from;
                m_nextAim = Time.time + 0.1f;
            }
            else
            {
                // The first rope on the post says where the wheel points.
                List<ZiplineRope> ropes = GetRopes(s_aim);
                if (ropes.Count > 0 && ropes[0].Path != null)
                {
                    toward = ropes[0].Path.OtherEnd(from) - from;
                }
            }
            // Only the level direction is used, so the wheel turns about the vertical and never
            // tilts.
            toward.y = 0f;
            // With no rope and no carry, or a target straight above or below, there is no
            // direction, and the wheel keeps its last rotation.
            if (toward.sqrMagnitude < 0.01f)
            {
                return;
            }
            m_gear.rotation = Quaternion.LookRotation(toward.normalized, Vector3.up);
            }
            catch (Exception ex)
            {
                ZiplinesPlugin.Log.LogDebug("Pulley aim failed: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            if (m_registered)
            {
                All.Remove(this);
            }
            if (m_wearNTear != null)
            {
                m_wearNTear.m_onDestroyed -= OnPostDestroyed;
            }
            // Posts that never registered hold no carried rope to settle.
            if (!m_registered || !RopeCarry.IsSource(this))
            {
                return;
            }
            // A carried rope loses its source when the post goes. Unloading the post does not; an
            // unloaded post keeps its rope, and is put back as it was.
            bool destroyed = false;
            try
            {
                // The post counts as destroyed only when its network object is gone; a post that
                // only left the loaded area still has one.
                destroyed = ZDOMan.instance != null && !m_zdoid.IsNone() && ZDOMan.instance.GetZDO(m_zdoid) == null;
            }
            catch (Exception ex)
            {
                // If the check fails, the post is taken to be still there.
                ZiplinesPlugin.Log.LogWarning("Checking a removed zipline post failed: " + ex.Message);
            }
            if (destroyed)
            {
                RopeCarry.SourceDestroyed(this);
            }
            else
            {
                RopeCarry.SourceUnloaded(this);
            }
        }

        /// <summary>
        /// When the post is destroyed, its ropes have nothing to hang from any more, so they are
        /// taken down with it.
        /// </summary>
        private void OnPostDestroyed()
        {
            try
            {
                RopeCarry.SourceDestroyed(this);
            }
            catch (Exception ex)
            {
                ZiplinesPlugin.Log.LogWarning("Dropping the carried rope from a destroyed post failed: " + ex.Message);
            }
            try
            {
                // The ropes are gathered into a separate list first, since taking a rope down
                // changes ZiplineRope.All while it is being walked.
                GetRopes(s_toRemove);
                for (int i = 0; i < s_toRemove.Count; i++)
                {
                    s_toRemove[i].DestroyRope();
                }
                s_toRemove.Clear();
            }
            catch (Exception ex)
            {
                ZiplinesPlugin.Log.LogWarning("Removing ropes from a destroyed post failed: " + ex.Message);
            }
        }

        /// <summary>The post a rope is meant to meet, within a small distance of it; null if none.</summary>
        internal static ZiplineAnchor FindAt(Vector3 point, float tolerance)
        {
            // Compared squared; the first post within tolerance is returned, not the nearest.
            float closest = tolerance * tolerance;
            for (int i = 0; i < All.Count; i++)
            {
                ZiplineAnchor anchor = All[i];
                if (anchor == null || !anchor.IsValid)
                {
                    continue;
                }
                if ((anchor.RopePoint - point).sqrMagnitude <= closest)
                {
                    return anchor;
                }
            }
            return null;
        }

        /// <summary>The ropes tied to this post. <paramref name="result"/> is filled and returned.</summary>
        internal List<ZiplineRope> GetRopes(List<ZiplineRope> result)
        {
            result.Clear();
            Vector3 me = RopePoint;
            foreach (ZiplineRope rope in ZiplineRope.All)
            {
                if (rope == null)
                {
                    continue;
                }
                RopePath path = rope.Path;
                if (path != null && path.HasEnd(me, ZiplineRope.EndTolerance))
                {
                    result.Add(rope);
                }
            }
            return result;
        }

        internal int RopeCount()
        {
            return GetRopes(s_count).Count;
        }

        /// <summary>
        /// The rope the player is looking along when they are near the post, for when there are
        /// more than one: the one best lined up with the look.
        /// </summary>
        internal ZiplineRope PickRope(List<ZiplineRope> ropes, out int index)
        {
            index = -1;
            if (ropes.Count == 0)
            {
                return null;
            }
            Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward :
                (Player.m_localPlayer != null ? Player.m_localPlayer.transform.forward : Vector3.forward);
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                look = Vector3.forward;
            }
            look.Normalize();
            Vector3 me = RopePoint;
            float best = float.MinValue;
            for (int i = 0; i < ropes.Count; i++)
            {
                Vector3 toward = ropes[i].Path.OtherEnd(me) - me;
                toward.y = 0f;
                // A rope whose far end is straight above or below has no level direction and
                // scores -2, below any real alignment, so it is picked only if nothing else is.
                float alignment = toward.sqrMagnitude > 0.0001f ? Vector3.Dot(toward.normalized, look) : -2f;
                if (alignment > best)
                {
                    best = alignment;
                    index = i;
                }
            }
            // Still -1 only if every score was not above float.MinValue, which the -2 floor rules
            // out for a non-empty list.
            if (index < 0)
            {
                return null;
            }
            return ropes[index];
        }

        // ----- Hoverable / Interactable -----

        public string GetHoverName()
        {
            return "Zipline post";
        }

        public float GetHoverOffset()
        {
            return 0.5f;
        }

        public string GetHoverText()
        {
            // The hover says what the post is for even with nothing tied to it yet.
            try
            {
                s_text.Length = 0;
                s_text.Append("Zipline post");
                if (!IsValid)
                {
                    return s_text.ToString();
                }
                List<ZiplineRope> ropes = GetRopes(s_ropes);
                int limit = ZiplinesPlugin.MaxRopesPerPost.Value;
                Vector3 me = RopePoint;
                if (RopeCarry.Active)
                {
                    if (RopeCarry.IsSource(this))
                    {
                        s_text.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Put the rope back");
                    }
                    else if (RopeCarry.CanTieTo(this, out float length, out string problem))
                    {
                        s_text.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Tie the rope here (" + length.ToString("0") + " m)");
                    }
                    else
                    {
                        s_text.Append("\n<color=#ff9a7a>" + problem + "</color>");
                    }
                }
                else
                {
                    ZiplineRope which = PickRope(ropes, out int index);
                    if (which != null)
                    {
                        // Height is from this post to the far end: negative means the ride goes
                        // down.
                        float height = which.Path.OtherEnd(me).y - me.y;
                        // Under 1 m either way is shown as level.
                        string rise = Mathf.Abs(height) < 1f ? "level" :
                            (height < 0f ? "down " : "up ") + Mathf.Abs(height).ToString("0") + " m";
                        s_text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Ride the zipline (" +
                            which.Path.Length.ToString("0") + " m, " + rise + ")");
                        if (ropes.Count > 1)
                        {
                            // The index is shown counting from one.
                            s_text.Append("\n<color=#c0c0c0>Rope " + (index + 1) + " of " + ropes.Count +
                                " - look along a rope to choose it</color>");
                        }
                    }
                    // Once the post has as many ropes as the setting allows, no new rope can be
                    // taken from it.
                    if (ropes.Count < limit)
                    {
                        s_text.Append("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Take a rope to another post");
                    }
                    else
                    {
                        s_text.Append("\n<color=#c0c0c0>" + (limit == 1 ? "The rope slot is used" : "All " + limit + " rope slots are used") + "</color>");
                    }
                }
                // The hint is built in $KEY_ form, so it is localized before it is shown.
                return Localization.instance != null ? Localization.instance.Localize(s_text.ToString()) : s_text.ToString();
            }
            catch (Exception ex)
            {
                ZiplinesPlugin.Log.LogDebug("Hover text failed: " + ex.Message);
                return "Zipline post";
            }
        }

        /// <summary>Use: ride a rope from the post. Alt-use: carry a rope.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing; only a single press acts.
            if (hold)
            {
                return false;
            }
            Player player = user as Player;
            // Only the local player can use the post, so one client never starts a ride or carry
            // for another.
            if (player == null || player != Player.m_localPlayer || !IsValid)
            {
                return false;
            }

            try
            {
                if (alt)
                {
                    return RopeCarry.AltInteract(this, player);
                }

                // Someone carrying a rope is told how to put it down instead of riding.
                if (RopeCarry.Active)
                {
                    if (RopeCarry.IsSource(this))
                    {
                        ZiplinesPlugin.Say(player, "You are holding a rope from this post. Hold $KEY_AltPlace and press $KEY_Use to put it back.", "$KEY_AltPlace + $KEY_Use puts the rope back", MessageHud.MessageType.Center);
                    }
                    else
                    {
                        ZiplinesPlugin.Say(player, "Hold $KEY_AltPlace and press $KEY_Use to tie the rope here", "$KEY_AltPlace + $KEY_Use ties the rope here", MessageHud.MessageType.Center);
                    }
                    return false;
                }

                ZiplineRope which = PickRope(GetRopes(s_ropes), out _);
                if (which == null)
                {
                    ZiplinesPlugin.Say(player, "No rope on this post yet. Hold $KEY_AltPlace and press $KEY_Use to take one to another post.", "No rope here yet", MessageHud.MessageType.Center);
                    return false;
                }
                if (!ZiplineRider.TryStart(player, this, which, out string why) && !string.IsNullOrEmpty(why))
                {
                    // Tell the player why the ride could not start.
                    ZiplinesPlugin.Say(player, why, why, MessageHud.MessageType.Center);
                }
                // False is returned even when a ride starts.
                return false;
            }
            catch (Exception ex)
            {
                ZiplinesPlugin.Log.LogWarning("Zipline interaction failed: " + ex);
                return false;
            }
        }

        /// <summary>Items cannot be used on the post.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
