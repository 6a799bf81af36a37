using System;
using UnityEngine;

namespace Ziplines
{
    /// <summary>
    /// Grabbing a rope by jumping or falling into it: a rope near head height catches the
    /// airborne player and they ride it like a zipline.
    /// </summary>
    public class RopeGrab : MonoBehaviour
    {
        private const float Reach = 0.6f;
        // Never grab the rope within this distance of a post: that is where you tie and
        // use it.
        private const float PostClearance = 2.5f;

        private void Update()
        {
            try
            {
                if (!ZiplinesPlugin.GrabOnTouch.Value) return;
                if (ZiplineRider.Current != null || RopeCarry.Active ||
                    Time.time < ZiplineRider.NoGrabUntil) return;
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead() || player.IsOnGround() ||
                    player.IsSwimming() || player.IsAttached()) return;
                if (player.InPlaceMode() || player.GetDoodadController() != null ||
                    player.IsTeleporting()) return;
                if (ZiplineRope.All.Count == 0) return;

                Vector3 position = player.transform.position;
                float hangHeight = ZiplinesPlugin.HangHeight.Value;
                // The sample point is at Reach (0.6) of the hang height, e.g. 1.5 m above the feet
                // for a 2.5 m hang.
                Vector3 body = position + Vector3.up * (hangHeight * Reach);
                foreach (ZiplineRope rope in ZiplineRope.All)
                {
                    RopePath path = rope != null ? rope.Path : null;
                    if (path == null) continue;
                    float t = ClosestT(path, body);
                    Vector3 onRope = path.PointT(t);
                    float heightAbove = onRope.y - position.y;
                    // The rope must be between 0.6 m and hang height + 0.4 m above the feet.
                    if (heightAbove < Reach || heightAbove > hangHeight + 0.4f) continue;
                    Vector3 flat = onRope - position;
                    flat.y = 0f;
                    // Horizontal distance to the rope must be at most 0.6 m; the comparison is
                    // squared.
                    if (flat.sqrMagnitude > Reach * Reach) continue;
                    float fromA = DistanceFromA(path, t);
                    if (fromA < PostClearance || fromA > path.Length - PostClearance) continue;

                    Vector3 velocity = player.GetVelocity();
                    if (!ZiplineRider.TryGrab(player, rope, fromA, velocity))
                    {
                        // A grab that could not be made (a broken rope, no free slot)
                        // must not retry every frame.
                        ZiplineRider.NoGrabUntil = Time.time + 1f;
                    }
                    // Only the first rope that passes is tried in a frame, whether or not the grab
                    // worked.
                    break;
                }
            }
            catch (Exception e)
            {
                // Back off for two seconds, so a failure that keeps happening is not
                // retried and logged every frame.
                ZiplinesPlugin.Log.LogDebug("Rope grab check failed: " + e.Message);
                ZiplineRider.NoGrabUntil = Time.time + 2f;
            }
        }

        /// <summary>
        /// The parameter of the nearest point on the sagged rope, found by walking to it. The
        /// sag term only ever bows the rope downward, so the straight line between its ends is
        /// a close starting guess and a few steps settle it.
        /// </summary>
        internal static float ClosestT(RopePath path, Vector3 p)
        {
            Vector3 chord = path.B - path.A;
            // The start is the projection onto the straight line between the ends. Max guards
            // against a zero-length rope whose ends meet.
            float t = Mathf.Clamp01(Vector3.Dot(p - path.A, chord) / Mathf.Max(0.0001f, chord.sqrMagnitude));
            for (int iteration = 0; iteration < 4; iteration++)
            {
                // Derivative of PointT: B−A minus 4·depth·(1−2t) vertically, matching TangentAt in
                // RopePath.
                Vector3 tangent = chord + Vector3.down * (4f * path.SagDepth * (1f - 2f * t));
                float next = Vector3.Dot(p - path.PointT(t), tangent) / Mathf.Max(0.0001f, tangent.sqrMagnitude);
                // Each step is a projection onto the local tangent, clamped to [0,1]; four steps
                // are all it gets, never "until converged".
                t = Mathf.Clamp01(t + next);
            }
            return t;
        }

        /// <summary>The distance along the rope from end A to a parameter, found by bisection over the same sampled length the rider uses.</summary>
        internal static float DistanceFromA(RopePath path, float t)
        {
            float low = 0f;
            float high = path.Length;
            // 24 halvings of the length: a 100 m rope is found to within about 6 µm. This relies
            // on TAt rising with distance.
            for (int iteration = 0; iteration < 24; iteration++)
            {
                float mid = (low + high) * 0.5f;
                if (path.TAt(mid) < t) low = mid; else high = mid;
            }
            return (low + high) * 0.5f;
        }
    }
}
