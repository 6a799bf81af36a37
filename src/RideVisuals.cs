using System.Collections.Generic;
using UnityEngine;

namespace Ziplines;

/// <summary>
/// Draws a trolley above every player whose ZDO carries the riding flag, from the moment the
/// flag is set until it is cleared. The trolley is held at the player's position, raised by
/// the hang height and turned along the axis that were sent at embark. Where the arm bones
/// can be found, the arms are bent so that the hands reach the bar.
/// </summary>
[DefaultExecutionOrder(10000)]
public class RideVisuals : MonoBehaviour
{
    internal const string KeyRiding = "anwo_zl_ride";
    internal const string KeyAxis = "anwo_zl_axis";
    internal const string KeyHang = "anwo_zl_hang";
    internal const string KeyHands = "anwo_zl_hands";

    private static readonly Dictionary<Player, Rider> s_riders = new Dictionary<Player, Rider>();
    private static readonly List<Player> s_gone = new List<Player>();

    private sealed class Rider
    {
        public Player Player;
        public ZNetView NView;
        public GameObject Trolley;
        public Transform Strap;
        public Transform Bar;
        /// <summary>The arm bones are looked up on the first frame the rider is posed.</summary>
        public bool BonesSearched;
        public Transform[] Left;   // shoulder, elbow, hand
        public Transform[] Right;
        /// <summary>Height above the feet that the hands reach with the arms raised.</summary>
        public float Reach;
    }

    internal static void MarkRiding(Player player, bool riding, Vector3 axis, float hang, bool hands)
    {
        try
        {
            var zn = player != null ? player.GetComponent<ZNetView>() : null;
            // Only the owner writes the ZDO. On other clients this does nothing and the flag comes
            // from the network.
            if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
            var z = zn.GetZDO();
            z.Set(KeyRiding, riding);
            // Axis, hang and hands are written only on embark. Clearing the flag leaves the old
            // values in the ZDO.
            if (riding) { z.Set(KeyAxis, axis); z.Set(KeyHang, hang); z.Set(KeyHands, hands); }
        }
        catch (System.Exception e)
        {
            ZiplinesPlugin.Log.LogWarning("Marking the rider failed: " + e.Message);
        }
    }

    private void LateUpdate()
    {
        try
        {
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null) continue;
                bool riding = IsRiding(p);
                s_riders.TryGetValue(p, out var r);
                // A newly created rider is posed in the same frame, so the trolley does not appear
                // at the origin for one frame.
                if (riding && r == null) s_riders[p] = r = Create(p);
                else if (!riding && r != null) { Remove(p, r); continue; }
                if (riding && r != null) Pose(r);
            }
            // players that vanished without the flag being cleared cannot call us back
            s_gone.Clear();
            foreach (var kv in s_riders)
                if (kv.Key == null || !IsRiding(kv.Key)) s_gone.Add(kv.Key);
            // Removal happens after the loop, because the dictionary cannot change while it is
            // enumerated. A destroyed player compares equal to null but is still a valid key.
            for (int i = 0; i < s_gone.Count; i++) Remove(s_gone[i], s_riders[s_gone[i]]);
        }
        catch (System.Exception e)
        {
            // LateUpdate runs every frame, so a repeating failure is logged only once.
            if (!s_failureLogged)
            {
                s_failureLogged = true;
                ZiplinesPlugin.Log.LogWarning("Drawing riders failed (reported once): " + e);
            }
        }
    }
    private static bool s_failureLogged;

    private static bool IsRiding(Player p)
    {
        if (p == null) return false;
        var zn = p.GetComponent<ZNetView>();
        // A dead player counts as not riding even while the flag is still set, so the trolley goes
        // away on death.
        return zn != null && zn.IsValid() && zn.GetZDO().GetBool(KeyRiding) && !p.IsDead();
    }

    private static Rider Create(Player p)
    {
        var r = new Rider { Player = p, NView = p.GetComponent<ZNetView>() };
        r.Trolley = Visuals.MakeTrolley(out r.Strap, out r.Bar);
        return r;
    }

    private static void Remove(Player p, Rider r)
    {
        // The trolley is a separate object, not a child of the player, so it has to be destroyed
        // here.
        if (r != null && r.Trolley != null) Destroy(r.Trolley);
        s_riders.Remove(p);
    }

    private const float WheelDrop = 0.1f; // how far below the trolley the wheel sits
    private const float GripHalfWidth = 0.21f;    // hands a little wider than the shoulders

    private static bool s_boneWarning;

    /// <summary>
    /// Places the trolley, the bar and the strap for one rider and, if the rider hangs by the
    /// hands and the arm bones were found, bends both arms towards the ends of the bar.
    /// </summary>
    private static void Pose(Rider r)
    {
        var p = r.Player;
        var z = r.NView != null && r.NView.IsValid() ? r.NView.GetZDO() : null;
        if (z == null || r.Trolley == null) return;

        var t = p.transform;
        var pos = t.position;
        float hang = z.GetFloat(KeyHang, ZiplinesPlugin.ClearanceHang);
        var axis = z.GetVec3(KeyAxis, t.forward);
        // The axis is flattened so the trolley never tilts. A vertical or near-zero axis falls
        // back to the player's facing.
        axis.y = 0;
        if (axis.sqrMagnitude < 1e-4f) axis = t.forward;
        axis.Normalize();

        // The bones are searched once, on the first pose. The current position counts as the feet
        // when the shoulder height is measured.
        if (!r.BonesSearched) FindBones(r, pos);

        // The trolley hangs the sent height above the feet, turned along the sent axis.
        var top = pos + Vector3.up * hang;
        r.Trolley.transform.SetPositionAndRotation(top, Quaternion.LookRotation(axis, Vector3.up));

        // The bar sits where the raised hands reach; until that is measured it is inferred
        // from the hang height. The strap is stretched from the wheel down to the bar.
        float reach = r.Reach > 0.5f ? r.Reach : hang - 0.3f;
        // The bar must stay below the wheel and no more than 1.2 below the trolley. With hang 2.3
        // that is 1.1 to 2.12, and the unmeasured default of 2.0 falls inside it.
        reach = Mathf.Clamp(reach, hang - 1.2f, hang - WheelDrop - 0.08f);
        var hooked = pos + Vector3.up * reach;
        r.Bar.SetPositionAndRotation(hooked, t.rotation);
        // With top 2.3 and bar 2.0, the strap runs from 2.2 down to 2.0, so it is scaled to 0.2 in
        // y. It is never scaled below 0.05.
        float drop = Mathf.Max(0.05f, top.y - WheelDrop - hooked.y);
        r.Strap.position = top + Vector3.down * WheelDrop;
        r.Strap.localScale = new Vector3(1f, drop, 1f);

        if (z.GetBool(KeyHands, true) && r.Left != null && r.Right != null)
        {
            var right = t.right;
            var back = -t.forward;
            // The pole points outward, a little back and down, so the elbows bend out and behind
            // rather than forward.
            SolveArm(r.Left, hooked - right * GripHalfWidth, -right + back * 0.35f + Vector3.down * 0.2f);
            SolveArm(r.Right, hooked + right * GripHalfWidth, right + back * 0.35f + Vector3.down * 0.2f);
        }
    }

    /// <summary>
    /// Humanoid bones: HumanBodyBones.LeftUpperArm/LeftLowerArm/LeftHand and their
    /// right counterparts. Searching by name as well, because a body without a Humanoid
    /// avatar still has Left/RightArm/ForeArm/Hand bones.
    /// </summary>
    private static void FindBones(Rider r, Vector3 feet)
    {
        r.BonesSearched = true;
        try
        {
            var anim = r.Player.GetComponentInChildren<Animator>();
            if (anim != null && anim.isHuman)
            {
                r.Left = Bones(anim.GetBoneTransform(HumanBodyBones.LeftUpperArm),
                               anim.GetBoneTransform(HumanBodyBones.LeftLowerArm),
                               anim.GetBoneTransform(HumanBodyBones.LeftHand));
                r.Right = Bones(anim.GetBoneTransform(HumanBodyBones.RightUpperArm),
                                anim.GetBoneTransform(HumanBodyBones.RightLowerArm),
                                anim.GetBoneTransform(HumanBodyBones.RightHand));
            }
            if (r.Left == null || r.Right == null)
            {
                var root = anim != null ? anim.transform : r.Player.transform;
                r.Left = Bones(Find(root, "LeftArm"), Find(root, "LeftForeArm"), Find(root, "LeftHand"));
                r.Right = Bones(Find(root, "RightArm"), Find(root, "RightForeArm"), Find(root, "RightHand"));
            }
            if (r.Left == null || r.Right == null)
            {
                if (!s_boneWarning)
                {
                    s_boneWarning = true;
                    ZiplinesPlugin.Log.LogWarning("Could not find the arm bones; riders hang without raised arms.");
                }
                return;
            }
            // Shoulder height above the feet plus most of the arm's length: where the hands
            // reach, and so where the bar is moved to every frame afterwards.
            float shoulders = (r.Left[0].position.y + r.Right[0].position.y) * 0.5f - feet.y;
            float arm = Length(r.Left);
            // With shoulders 1.5 above the feet and an arm 0.6 long, the reach is 1.5 + 0.564 =
            // 2.064. The arm stays slightly bent at the bar.
            r.Reach = shoulders + arm * 0.94f;
            ZiplinesPlugin.Log.LogDebug($"Rider arms found ({r.Left[0].name}), reach {r.Reach:0.00} m");
        }
        catch (System.Exception e)
        {
            r.Left = r.Right = null;
            ZiplinesPlugin.Log.LogWarning("Looking up the arm bones failed: " + e.Message);
        }
    }

    /// <returns>upper, lower and hand, or null if they are not upper->elbow->wrist one after another.</returns>
    private static Transform[] Bones(Transform upper, Transform lower, Transform hand)
    {
        if (upper == null || lower == null || hand == null) return null;
        // IsChildOf also accepts deeper descendants, so a bone between them is allowed, but a
        // reversed or sibling chain is rejected.
        if (!lower.IsChildOf(upper) || !hand.IsChildOf(lower)) return null;
        return new[] { upper, lower, hand };
    }

    private static float Length(Transform[] arm)
    {
        return (arm[1].position - arm[0].position).magnitude
             + (arm[2].position - arm[1].position).magnitude;
    }

    private static Transform Find(Transform root, string name)
    {
        Transform hit = null;
        foreach (var c in root.GetComponentsInChildren<Transform>(true))
        {
            var n = c.name;
            int i = n.LastIndexOf(':');
            // Only the part after the last colon is compared. The first match in hierarchy order
            // wins, including inactive objects.
            if (i >= 0) n = n.Substring(i + 1); // names with a "prefix:" in front
            if (!string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase)) continue;
            hit = c;
            break;
        }
        return hit;
    }

    /// <summary>
    /// Two-bone IK: shoulder -> elbow -> hand towards a target, with a pole direction for the
    /// elbow. Positions are read once up front; the elbow and shoulder are bent by the law of
    /// cosines, the arm is turned onto the target, and finally spun around the chord so that
    /// the elbow points towards the pole.
    /// </summary>
    internal static void SolveArm(Transform[] arm, Vector3 target, Vector3 pole)
    {
        var shoulder = arm[0];
        var elbow = arm[1];
        var hand = arm[2];

        var pos0 = shoulder.position;
        var pos1 = elbow.position;
        var pos2 = hand.position;

        float len0 = (pos1 - pos0).magnitude;
        float len1 = (pos2 - pos1).magnitude;
        // A bone sitting on its parent has no direction to bend, so the chain is left untouched.
        if (len0 < 1e-4f || len1 < 1e-4f) return;

        // The distance is kept strictly between |len0 - len1| and len0 + len1 so the three lengths
        // always form a triangle and the Acos inputs stay in range. With len0 = 0.3 and len1 =
        // 0.25, a target 0.7 away is treated as 0.549, so the arm reaches fully towards it.
        float len = Mathf.Clamp((target - pos0).magnitude,
            Mathf.Abs(len0 - len1) + 0.001f, len0 + len1 - 0.001f);

        float ang0Old = Angle(pos2 - pos0, pos1 - pos0);
        float ang1Old = Angle(pos0 - pos1, pos2 - pos1);
        // Law of cosines gives the shoulder angle opposite len1. The next line gives the elbow
        // angle opposite len. Clamping to [-1, 1] keeps float rounding from making Acos return
        // NaN.
        float ang0New = Mathf.Acos(Mathf.Clamp((len1 * len1 - len0 * len0 - len * len) / (-2f * len0 * len), -1f, 1f));
        float ang1New = Mathf.Acos(Mathf.Clamp((len * len - len0 * len0 - len1 * len1) / (-2f * len0 * len1), -1f, 1f));

        var axis0 = Vector3.Cross(pos2 - pos0, pos1 - pos0);
        // A straight arm gives no bend plane, so the plane through the chord and the pole is used.
        // If that is also degenerate, the arm is left as it is.
        if (axis0.sqrMagnitude < 1e-8f) axis0 = Vector3.Cross(pos2 - pos0, pole);
        if (axis0.sqrMagnitude < 1e-8f) return;
        axis0.Normalize();

        // The elbow is turned before the shoulder, and both angles come from positions read before
        // either turn. Turning the shoulder first would move the elbow and hand, and the old
        // angles would no longer match.
        elbow.rotation = Quaternion.AngleAxis((ang1New - ang1Old) * Mathf.Rad2Deg, axis0) * elbow.rotation;
        shoulder.rotation = Quaternion.AngleAxis((ang0New - ang0Old) * Mathf.Rad2Deg, axis0) * shoulder.rotation;

        // Turn the shoulder->hand line onto the target.
        shoulder.rotation = Quaternion.FromToRotation(hand.position - pos0, target - pos0) * shoulder.rotation;

        // Sign fix: the elbow should point at the pole direction; spin the whole arm around the chord until it does.
        var chord = target - pos0;
        if (chord.sqrMagnitude < 1e-8f) return;
        chord.Normalize();
        var elbowDir = Vector3.ProjectOnPlane(elbow.position - pos0, chord);
        var poleDir = Vector3.ProjectOnPlane(pole, chord);
        if (elbowDir.sqrMagnitude < 1e-8f || poleDir.sqrMagnitude < 1e-8f) return;

        // The bend only fixes the elbow angle, not which side the elbow points to. Spinning about
        // the chord keeps the hand on the target and moves the elbow towards the pole.
        float sign = Vector3.SignedAngle(elbowDir, poleDir, chord);
        shoulder.rotation = Quaternion.AngleAxis(sign, chord) * shoulder.rotation;
    }

    private static float Angle(Vector3 u, Vector3 v)
    {
        float lengths = u.magnitude * v.magnitude;
        return lengths < 1e-8f ? 0f : Mathf.Acos(Mathf.Clamp(Vector3.Dot(u, v) / lengths, -1f, 1f));
    }

    private void OnDestroy()
    {
        foreach (var r in s_riders.Values)
            if (r != null && r.Trolley != null) Destroy(r.Trolley);
        s_riders.Clear();
    }
}
