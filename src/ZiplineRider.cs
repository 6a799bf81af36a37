namespace Ziplines
{
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Moves the player's character along a rope path like a bead on a wire. The mouse still
    /// turns the player, and the forward and back keys pull or brake along the rope.
    /// The rider is a doodad controller, and the character is attached to this object's
    /// transform for as long as the ride lasts.
    /// </summary>
    public class ZiplineRider : MonoBehaviour, IDoodadController
    {
        internal static ZiplineRider Current;

        private static readonly AccessTools.FieldRef<Character, Rigidbody> s_body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> s_collider = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
        private static readonly AccessTools.FieldRef<Player, Transform> s_attachPoint = AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");
        private static System.Reflection.FieldInfo s_vagonInstances;

        /// <summary>Distance kept from the starting end of the rope.</summary>
        private const float StartOffset = 0.9f;

        /// <summary>After running out of stamina, the pull doesn't start again while the stamina is below this fraction
        /// of the maximum; until then the rider just hangs on.</summary>
        private const float RestUntil = 0.3f;

        /// <summary>Distance before the far end at which the ride counts as arrived.</summary>
        private const float EndMargin = 0.9f;

        private Player m_player;
        private RopePath m_path;
        private bool m_fromB;
        private float m_length;

        /// <summary>Distance travelled along the path from the starting end.</summary>
        private float m_s;

        /// <summary>Speed along the rope, m/s.</summary>
        private float m_v;
        private bool m_ending;

        // Put in by the controller while held, and read each fixed update.
        private Vector3 m_input;
        private bool m_block;
        private Vector3 m_look;

        /// <summary>How long the rider has been held at the start with nothing moving them on; the ride ends after half a second of it.</summary>
        private float m_pinnedAtStart;
        private Quaternion m_bodyRotation = Quaternion.identity;
        private Vector3 m_tangent = Vector3.forward;
        private readonly List<Collider> m_ignored = new List<Collider>();

        /// <summary>True while the character is hanging on with the pull key held, having run out of stamina.
        /// Stays true until the key is released.</summary>
        private bool m_resting;

        private bool m_toldHeavy;

        /// <summary>The end of the rope the rider is heading to.</summary>
        private Vector3 m_farEnd;

        /// <summary>Set once the colliders of the anchor at the far end have been ignored.</summary>
        private bool m_farEndIgnored;

        /// <summary>When to look for the far anchor again, as it may only come into range after the ride has started.</summary>
        private float m_nextScan;

        private float m_nextRopeCheck;
        private CapsuleCollider m_playerCollider;
        private Rigidbody m_rigidbody;

        // The sound of the ride, played under the attachment so it follows the player.
        private GameObject m_soundObject;
        private AudioSource m_audio;

        /// <summary>The game's own sound script on the sound, when it has one; the ride's speed and the volume setting
        /// are passed to it as modifiers.</summary>
        private ZSFX m_sfx;

        /// <summary>When to log once what the ride sound is doing, a couple of seconds after it started.</summary>
        private float m_soundCheckAt;
        private static int s_soundLogged;
        private static bool s_soundNamed;

        private float m_basePitch = 1f;
        private float m_baseVolume = 1f;

        internal static float NoGrabUntil;
        private static bool s_toldControls;
        private static int s_logoutLogged;

        private enum EndReason
        {
            /// <summary>Reached the end: stop and step down.</summary>
            Arrived,
            /// <summary>Slid back to the start under its own weight.</summary>
            ArrivedBack,
            /// <summary>Pressed to let go: keep the speed.</summary>
            LetGo,
            /// <summary>Hit something, fell out of reach, taken or went under: just be done with it.</summary>
            Interrupted
        }

        /// <summary>
        /// Takes `player` along the rope, starting next to `anchor`, from the end it is closer to.
        /// Fails with an error that can be shown to the player if the ride can't start.
        /// </summary>
        internal static bool TryStart(Player player, ZiplineAnchor anchor, ZiplineRope rope, out string error)
        {
            error = null;
            if (Current != null) { error = "You are already on a zipline"; return false; }
            if (RopeCarry.Active) { error = "Put the rope in your hand back first"; return false; }
            if (player.IsDead() || player.IsTeleporting() || player.InCutscene()) return false;
            if (player.IsAttached() || player.GetDoodadController() != null) { error = "You are already holding on to something"; return false; }
            if (player.IsSwimming()) { error = "You can't reach the rope while swimming"; return false; }
            if (IsPullingCart(player)) { error = "Let go of the cart first"; return false; }

            var path = rope.Path;
            if (path == null || path.Length < 3.6f)
            {
                error = "This rope is too short to ride";
                return false;
            }
            // Set off from the end the player was standing closest to.
            var closer = anchor.RopePoint;
            // The ride runs from B when the anchor's rope point is nearer B than A. On a tie it
            // runs from A.
            bool fromB = (path.B - closer).sqrMagnitude < (path.A - closer).sqrMagnitude;
            Vector3 farEnd = fromB ? path.A : path.B;
            // The far end is only checked when its area is loaded. An unloaded far end doesn't
            // stop the ride, and its anchor is looked for again during the ride.
            if (ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(farEnd)
                && ZiplineAnchor.FindAt(farEnd, ZiplineRope.EndTolerance) == null)
            {
                error = "This rope isn't tied to anything at the other end";
                return false;
            }

            var go = new GameObject("sylero_ZiplineRider");
            var rider = go.AddComponent<ZiplineRider>();
            // The start speed is at least 2.5 m/s, or the auto pull speed if that is higher, so a
            // ride from a post always gets moving even on a flat rope.
            if (!rider.Begin(player, path, fromB, farEnd, anchor.gameObject, StartOffset, Mathf.Max(2.5f, ZiplinesPlugin.AutoPullSpeed.Value)))
            {
                error = "You couldn't grab the rope";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Catches the rope somewhere along its length, at `fromA` metres from end A. The direction of the
        /// ride is taken from the player's velocity along the rope, or from where they are facing.
        /// </summary>
        internal static bool TryGrab(Player player, ZiplineRope rope, float fromA, Vector3 velocity)
        {
            if (Current != null || RopeCarry.Active || rope == null) return false;
            if (player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.IsSwimming()) return false;
            if (player.IsAttached() || player.GetDoodadController() != null || IsPullingCart(player)) return false;

            var path = rope.Path;
            // The minimum here is a metre longer than in TryStart, which leaves room for the clamp
            // below on a short rope.
            if (path == null || path.Length < 4.6f) return false;

            Vector3 tangent = path.TangentAt(fromA);
            float alongRope = Vector3.Dot(velocity, tangent);

            bool fromBEnd;
            // Speed along the rope counts only above 0.5 m/s; anything slower is taken as standing
            // still and the facing decides.
            if (Mathf.Abs(alongRope) > 0.5f)
            {
                fromBEnd = alongRope < 0f;
            }
            else
            {
                // Nothing moving them along the rope: they go the way they are facing.
                Vector3 facing = player.transform.forward;
                // Only the horizontal parts are compared, so looking up or down doesn't flip the
                // direction of the ride.
                fromBEnd = Vector3.Dot(new Vector3(facing.x, 0f, facing.z), new Vector3(tangent.x, 0f, tangent.z)) < 0f;
            }

            // Distance is always measured from the end the ride sets off from, so riding from B
            // turns the point measured from A around: length minus fromA.
            float startS = fromBEnd ? path.Length - fromA : fromA;
            // The start is kept 0.1 m inside both ends so a grab doesn't count at once as arriving
            // or as being back at the start. For example, on a 20 m rope a grab 5 m from A heading
            // towards A gives 15 m, which already lies within the allowed 1.0 to 19.0.
            startS = Mathf.Clamp(startS, StartOffset + 0.1f, path.Length - StartOffset - 0.1f);
            float startV = Mathf.Min(Mathf.Abs(alongRope), ZiplinesPlugin.MaxSpeed.Value);

            var go = new GameObject("sylero_ZiplineRider");
            var rider = go.AddComponent<ZiplineRider>();
            return rider.Begin(player, path, fromBEnd, fromBEnd ? path.A : path.B, rope.gameObject, startS, startV);
        }

        private bool Begin(Player player, RopePath path, bool fromB, Vector3 farEnd, GameObject start, float startS, float startV)
        {
            // Current is set before anything can fail, so a failed start has to clear it again, as
            // the branch below does.
            Current = this;
            m_player = player;
            m_path = path;
            m_fromB = fromB;
            m_farEnd = farEnd;
            m_length = path.Length;
            m_s = startS;
            m_v = startV;

            // The character starts out facing the direction of the ride; after that the mouse turns it.
            var dir = fromB ? (path.A - path.B) : (path.B - path.A);
            dir.y = 0f;
            m_bodyRotation = dir.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(dir.normalized, Vector3.up) : player.transform.rotation;

            // This transform is what the character is attached to: no gravity and no collisions, so nothing
            // blocks the ride, and its position and velocity are set every fixed step.
            m_rigidbody = gameObject.AddComponent<Rigidbody>();
            m_rigidbody.useGravity = false;
            // The body is kept non-kinematic, with its velocity set each step, so the attached
            // character moves with a real velocity rather than only being teleported.
            m_rigidbody.isKinematic = false;
            m_rigidbody.detectCollisions = false;
            m_rigidbody.constraints = RigidbodyConstraints.FreezeRotation;
            m_rigidbody.interpolation = RigidbodyInterpolation.None;
            PlaceAttachPoint();
            m_playerCollider = s_collider(player);

            IgnoreCollidersOf(start);

            player.StartDoodadControl(this);
            string anim = ZiplinesPlugin.RideAnimation.Value;
            bool hang = string.IsNullOrEmpty(anim) || anim == "hang";
            // The hang pose and "none" both use the mod's own animation name. Any other value is
            // passed to the game as an animation name as it stands.
            if (hang || anim == "none") anim = "sylero_zipline_none";
            player.AttachStart(transform, start, true, false, false, anim, Vector3.zero, null);
            // The attachment is checked against this transform, because the game may refuse it or
            // attach the character somewhere else. In that case everything done so far is undone
            // in reverse: the controller, the ignored colliders, Current and this object.
            if (!player.IsAttached() || s_attachPoint(player) != transform)
            {
                m_ending = true;
                if (player.GetDoodadController() == (IDoodadController)this) player.StopDoodadControl();
                RestoreCollisions();
                Current = null;
                Destroy(gameObject);
                return false;
            }

            var rideDir = new Vector3(path.B.x - path.A.x, 0f, path.B.z - path.A.z);
            RideVisuals.MarkRiding(player, true, rideDir.sqrMagnitude > 1e-4f ? rideDir.normalized : player.transform.forward,
                ZiplinesPlugin.HangHeight.Value, hang);
            StartSound();

            ZiplinesPlugin.Say(player, "Zipline: hold $KEY_Forward to pull yourself along and $KEY_Backward to brake; the mouse turns you. $KEY_Jump or $KEY_Use lets go.",
                s_toldControls ? null : "$KEY_Forward pulls · $KEY_Backward brakes · $KEY_Jump lets go", MessageHud.MessageType.TopLeft);
            // The short line is shown on the first ride only, once messages are turned on; the
            // full text under All is shown on every ride.
            if (ZiplinesPlugin.Messages.Value != MessageLevel.Off) s_toldControls = true;
            return true;
        }

        /// <summary>
        /// Whether the player is attached to a cart.
        /// </summary>
        private static bool IsPullingCart(Player player)
        {
            try
            {
                if (s_vagonInstances == null) s_vagonInstances = AccessTools.Field(typeof(Vagon), "m_instances");
                var instances = s_vagonInstances != null ? s_vagonInstances.GetValue(null) as System.Collections.IEnumerable : null;
                if (instances == null) return false;
                foreach (var item in instances)
                {
                    var vagon = item as Vagon;
                    if (vagon != null && vagon.IsAttached(player)) return true;
                }
            }
            catch (Exception e) { ZiplinesPlugin.Log.LogDebug("Cart check failed: " + e.Message); }
            return false;
        }

        private float RopeDistance()
        {
            // m_s grows in the direction of travel, while the path is always addressed from A.
            // This turns one into the other; for example, 3 m travelled from B on a 20 m rope is
            // 17 m from A.
            return m_fromB ? (m_length - m_s) : m_s;
        }

        private void PlaceAttachPoint()
        {
            float rd = RopeDistance();
            var pos = m_path.PointAt(rd);
            var tangent = m_path.TangentAt(rd);
            // The path's tangent points from A to B, so it is flipped when riding from B so that
            // it always points the way of travel.
            if (m_fromB) tangent = -tangent;

            // The direction of travel follows the rope's own curve rather than the straight line between the posts.
            m_tangent = tangent;

            var flat = new Vector3(m_look.x, 0f, m_look.z);
            if (flat.sqrMagnitude > 1e-4f)
            {
                // Eased towards the mouse rather than snapped to it, which keeps the ride from jittering.
                m_bodyRotation = Quaternion.RotateTowards(m_bodyRotation,
                    Quaternion.LookRotation(flat.normalized, Vector3.up), 540f * Time.fixedDeltaTime);
            }

            // The attach point hangs below the rope by the configured height.
            var attach = pos + Vector3.down * ZiplinesPlugin.HangHeight.Value;
            transform.SetPositionAndRotation(attach, m_bodyRotation);
            if (m_rigidbody != null)
            {
                m_rigidbody.position = attach;
                m_rigidbody.rotation = m_bodyRotation;
                // The velocity is set as well as the position, so the interpolated attachment and
                // the character see the speed of the ride.
                m_rigidbody.linearVelocity = tangent * m_v;
                m_rigidbody.angularVelocity = Vector3.zero;
            }
        }

        private void FixedUpdate()
        {
            if (m_ending) return;
            try
            {
                // The holding check runs before the step, so the physics never moves a rider the
                // game has already taken away.
                if (!StillHolding()) { End(EndReason.Interrupted); return; }

                bool backAtStart = Step(Time.fixedDeltaTime);
                PlaceAttachPoint();

                // Arrived at the far end, or back at the start.
                if (m_s >= m_length - EndMargin) End(EndReason.Arrived);
                else if (backAtStart) End(EndReason.ArrivedBack);
            }
            catch (Exception e)
            {
                ZiplinesPlugin.Log.LogWarning("Zipline ride failed, letting go: " + e);
                End(EndReason.Interrupted);
            }
        }

        /// <summary>Gravity along the rope and then the player's input, integrated over one step.</summary>
        /// <returns>True once the rider has come back to the start and is going nowhere.</returns>
        private bool Step(float dt)
        {
            float gravityAccel = 9.81f * ZiplinesPlugin.Gravity.Value;
            // With m_tangent.y at -0.2 (the rope falling 1 in 5) and Gravity at 1, along is +1.96
            // m/s². It is negative on an uphill stretch.
            float along = -gravityAccel * m_tangent.y; // Positive when the rope runs downwards in the direction of travel.

            // Gravity, opposed by rolling friction and air drag.
            float accel = along;
            // Rolling friction of 0.2 m/s² against the motion, skipped near standstill so the
            // rider doesn't jitter around zero. Drag grows with the square of the speed: at 10 m/s
            // it is 0.35 m/s².
            if (Mathf.Abs(m_v) > 0.05f) accel -= 0.2f * Mathf.Sign(m_v);
            accel -= 0.0035f * m_v * Mathf.Abs(m_v);
            m_v += accel * dt;

            // Braking also cancels this step's pull of gravity.
            float gravityStep = Mathf.Abs(along) * dt;

            // Braking is by the back key or by block. It adds this step's gravity to its own
            // strength, so holding brake on a slope still brings the speed down to zero.
            if (m_input.z < -0.1f || m_block) m_v = Mathf.MoveTowards(m_v, 0f, ZiplinesPlugin.BrakeStrength.Value * dt + gravityStep);
            else
            {
                float want = ZiplinesPlugin.PullSpeed.Value;
                bool pulling = m_input.z > 0.1f;
                bool tired = false;
                // Letting go of the pull key ends the resting state; holding it again starts a
                // fresh check of the stamina.
                if (!pulling) m_resting = false;

                // Pulling only speeds the rider up to the pull speed; it never slows down a rider
                // who is already faster.
                if (pulling && m_v < want)
                {
                    // What the pull costs in stamina this step.
                    float cost = ZiplinesPlugin.PullStamina.Value * dt;
                    if (m_player.IsEncumbered())
                    {
                        // Carrying too much to pull: the player is told once.
                        tired = true;
                        if (!m_toldHeavy)
                        {
                            m_toldHeavy = true;
                            ZiplinesPlugin.Say(m_player, "You're carrying too much to pull yourself along", "Too heavy to pull yourself along", MessageHud.MessageType.Center);
                        }
                    }
                    else if (m_resting && cost > 0f && m_player.GetStamina() < RestUntil * m_player.GetMaxStamina())
                    {
                        // Still catching their breath: the character hangs on where it is.
                        tired = true;
                    }
                    else if (cost <= 0f || m_player.HaveStamina(cost))
                    {
                        m_resting = false;

                        // The cost is taken off the stamina directly.
                        if (cost > 0f) m_player.UseStamina(cost);

                        // Pulling adds 6 m/s² plus whatever uphill gravity it has to overcome, so
                        // the pull works the same on a slope as on the flat.
                        m_v = Mathf.MoveTowards(m_v, want, 6f * dt + Mathf.Max(0f, -along) * dt);
                    }
                    else
                    {
                        // Out of stamina: hang on until enough of it has come back.
                        tired = true;
                        if (!m_resting)
                        {
                            m_resting = true;
                            ZiplinesPlugin.Say(m_player, "Out of stamina: keep holding $KEY_Forward to hang on and catch your breath, then you pull on. Let go of $KEY_Forward to slide back.",
                                "Out of stamina: hold $KEY_Forward to hang on", MessageHud.MessageType.Center);
                        }
                    }
                }

                // Only when the rider is tired, going slow and on an uphill stretch. The hold
                // cancels gravity plus 6 m/s², so the rider stays put instead of sliding back
                // down.
                if (tired && m_v < 0.5f && along < 0f)
                {
                    // Holding on uphill: the rider doesn't slide back.
                    m_v = Mathf.MoveTowards(m_v, 0f, 6f * dt - along * dt);
                }

                // The automatic pull, when it is turned on, keeps the rider moving at least at its speed.
                float auto = ZiplinesPlugin.AutoPullSpeed.Value;
                // The auto pull raises the speed towards its value; it doesn't slow down a faster
                // rider. It also applies while the rider is tired.
                if (auto > 0f && m_v < auto)
                {
                    m_v = Mathf.MoveTowards(m_v, auto, 4f * dt + Mathf.Max(0f, -along) * dt);
                }
            }

            // Slows the rider down before the far end.
            if (ZiplinesPlugin.AutoBrake.Value)
            {
                // The arrival speed is never below the auto pull speed, so the auto brake and the
                // auto pull don't fight each other.
                float arrival = Mathf.Max(ZiplinesPlugin.ArrivalSpeed.Value, ZiplinesPlugin.AutoPullSpeed.Value);
                // The braking distance at speed v is v²/12 (constant deceleration of 6 m/s²), so start taking over once the distance left
                // is no longer enough to both shed the speed and reach the end at that speed.
                float left = m_length - EndMargin - m_s;
                if (m_v > arrival)
                {
                    // For example, at 12 m/s with an arrival speed of 3 m/s: (144 - 9) / 12 =
                    // 11.25 m, so braking starts once 12.25 m or less is left.
                    float brakingDistance = (m_v * m_v - arrival * arrival) / 12f;
                    // Downhill gravity is added to the 6 m/s², so the deceleration stays at least
                    // 6 m/s² on a falling rope. The speed never drops below the arrival speed.
                    if (left <= brakingDistance + 1f) m_v = Mathf.Max(arrival, m_v - 6f * dt - Mathf.Max(0f, along) * dt);
                }
            }

            float cap = ZiplinesPlugin.MaxSpeed.Value;
            // The cap is applied after all the changes above and before moving, so no single step
            // travels more than cap × dt.
            m_v = Mathf.Clamp(m_v, -cap, cap);
            m_s += m_v * dt;

            // Back at the start: held there, and the ride ends when the rider came back with speed
            // or stays held without pulling.
            if (m_s <= StartOffset)
            {
                // "Blown" means the rider came back faster than 0.3 m/s; that ends the ride at
                // once and keeps the speed for the step off past the post. Otherwise the speed
                // is zeroed and the rider held.
                bool blown = m_v < -0.3f;
                m_s = StartOffset;
                if (m_v < 0f && !blown) m_v = 0f;
                // "Stuck" means the rider is not moving, not pulling and on a stretch running
                // uphill from the start. This has to last over 0.5 s, so a rider who pauses
                // briefly can still pull away.
                bool stuck = m_v <= 0.05f && m_input.z <= 0.1f && along < 0f;
                m_pinnedAtStart = stuck ? m_pinnedAtStart + dt : 0f;
                return blown || m_pinnedAtStart > 0.5f;
            }
            // Any step away from the start resets the timer, so the half second has to be
            // continuous.
            m_pinnedAtStart = 0f;
            return false;
        }

        /// <summary>
        /// Whether the player is still alive, held by this controller and attached to this transform.
        /// </summary>
        private bool StillHolding()
        {
            if (m_player == null || m_player.IsDead() || m_player.IsTeleporting()) return false;
            // Another controller or attachment means the game or another mod has taken the
            // character over.
            if (m_player.GetDoodadController() != (IDoodadController)this) return false;
            if (!m_player.IsAttached() || s_attachPoint(m_player) != transform) return false;
            return true;
        }

        private void Update()
        {
            if (m_ending) return;
            try
            {
                if (!StillHolding()) { End(EndReason.Interrupted); return; }

                // The rope is checked twice a second rather than every frame.
                if (Time.time >= m_nextRopeCheck)
                {
                    m_nextRopeCheck = Time.time + 0.5f;
                    if (!RopeStillThere())
                    {
                        // The rope came apart underneath the character.
                        End(EndReason.Interrupted);
                        ZiplinesPlugin.Say(m_player, "The rope came down", "The rope came down", MessageHud.MessageType.Center);
                        return;
                    }
                }

                // The anchor at the far end may only come into range after the ride has started.
                if (!m_farEndIgnored && Time.time >= m_nextScan)
                {
                    m_nextScan = Time.time + 0.5f;
                    var far = ZiplineAnchor.FindAt(m_farEnd, ZiplineRope.EndTolerance);
                    if (far != null)
                    {
                        IgnoreCollidersOf(far.gameObject);
                        m_farEndIgnored = true;
                    }
                }

                if (m_audio != null) UpdateSound();
            }
            catch (Exception e) { ZiplinesPlugin.Log.LogDebug("Zipline update failed: " + e.Message); }
        }

        /// <summary>
        /// False once the rope under the character is gone; while the middle of the rope isn't loaded
        /// the rope is taken to still be there.
        /// </summary>
        private bool RopeStillThere()
        {
            if (ZiplineRope.Connects(m_path.A, m_path.B)) return true;
            var mid = (m_path.A + m_path.B) * 0.5f;
            // The rope counts as gone only when the middle of the rope is loaded and no rope joins
            // the two ends; in an unloaded area it can't be told apart from a missing rope.
            return ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(mid);
        }

        private void End(EndReason reason)
        {
            // End can be reached from FixedUpdate, Update and OnUseStop; the flag makes the first
            // call the only one that runs.
            if (m_ending) return;
            m_ending = true;

            try
            {
                var player = m_player;
                if (player != null)
                {
                    // The doodad controller is dropped before the attachment is.
                    if (reason != EndReason.LetGo && player.GetDoodadController() == (IDoodadController)this) player.StopDoodadControl();
                    if (player.IsAttached() && s_attachPoint(player) == transform) player.AttachStop();

                    // Collisions are restored before the velocity is set, so the character can
                    // land on the posts again straight away.
                    RestoreCollisions();

                    var body = s_body(player);
                    if (body != null && !player.IsDead())
                    {
                        var along = new Vector3(m_tangent.x, 0f, m_tangent.z).normalized;
                        // Letting go keeps the full speed along the rope, vertical part included,
                        // up to 18 m/s. Arriving and sliding back give only a horizontal step of
                        // at most 3 m/s, out past the post.
                        if (reason == EndReason.LetGo) body.linearVelocity = m_tangent * Mathf.Clamp(m_v, -18f, 18f);
                        else if (reason == EndReason.Arrived) body.linearVelocity = along * Mathf.Min(Mathf.Abs(m_v), 3f);
                        else if (reason == EndReason.ArrivedBack) body.linearVelocity = -along * Mathf.Min(Mathf.Abs(m_v), 3f);
                        // Interrupted: left to the character's own gravity.
                    }
                }
            }
            catch (Exception e) { ZiplinesPlugin.Log.LogWarning("Ending the zipline ride failed: " + e.Message); }
            finally
            {
                // The finally block runs even when ending threw. It blocks new grabs for 1.5 s, so
                // the rope just left isn't caught again at once.
                NoGrabUntil = Time.time + 1.5f;
                RideVisuals.MarkRiding(m_player, false, Vector3.zero, 0f, false);
                StopSound();
                if (Current == this) Current = null;
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // A rider object destroyed some other way still has to give its riding state and collisions back.
            if (!m_ending) { m_ending = true; RestoreCollisions(); RideVisuals.MarkRiding(m_player, false, Vector3.zero, 0f, false); }
            if (Current == this) Current = null;
        }

        #region Safe logout point

        // When the profile is saved while the local player rides a zipline, the logout point is moved
        // to the ground near one of the posts, so the player doesn't come back in mid-air.
        internal static void SaveSafeLogoutPoint(PlayerProfile profile)
        {
            var rider = Current;
            if (rider == null || rider.m_ending || profile == null || ZNet.instance == null) return;
            var player = rider.m_player;
            // Only the local player's own profile is changed, and only while the ride is still
            // going.
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return;

            if (!ZiplinesPlugin.GroundAfterLogout.Value)
            {
                // This is logged at most five times a session, a count shared with the message
                // below.
                if (s_logoutLogged < 5)
                {
                    s_logoutLogged++;
                    ZiplinesPlugin.Log.LogInfo("Saved while riding a zipline: Log back in on the ground is off, so the game keeps the point where you hang, "
                        + player.transform.position.ToString("F1") + "." + (s_logoutLogged >= 5 ? " (No more of these in the log.)" : ""));
                }
                return;
            }
            try
            {
                Vector3 current = player.transform.position;
                string where;
                var safe = rider.SafeSpot(out where);

                profile.SetLogoutPoint(safe);
                if (s_logoutLogged < 5)
                {
                    s_logoutLogged++;
                    float above = current.y - GroundUnder(current).y;
                    ZiplinesPlugin.Log.LogInfo("Saved while riding a zipline: the point you come back to on the next login is " + where + " at " + safe.ToString("F1")
                        + " instead of where you hang, " + current.ToString("F1") + " (" + above.ToString("0") + " m above the ground), so you don't fall when you come back."
                        + (s_logoutLogged >= 5 ? " (No more of these in the log.)" : ""));
                }
            }
            catch (Exception e) { ZiplinesPlugin.Log.LogWarning("Saving a safe spot to come back to after a zipline ride failed: " + e.Message); }
        }

        /// <summary>
        /// A safe place for the character to come back to: next to whichever post they are nearer, then next to
        /// the other one, and failing both, the ground under the rope.
        /// </summary>
        private Vector3 SafeSpot(out string where)
        {
            // A is the post the ride set off from, B the one it was heading to.
            var A = m_fromB ? m_path.B : m_path.A;
            var B = m_fromB ? m_path.A : m_path.B;
            // The post is picked by how far along the ride is: in the first half it is the post
            // the ride set off from, after that the one it was heading to.
            bool leaving = m_s <= m_length * 0.5f;
            var start = leaving ? A : B;
            var other = leaving ? B : A;
            Vector3 safe;
            if (ByPost(start, other, out safe)) { where = leaving ? "the ground by the post you set off from" : "the ground by the post you were riding to"; return safe; }
            if (ByPost(other, start, out safe)) { where = leaving ? "the ground by the post you were riding to" : "the ground by the post you set off from"; return safe; }
            where = "the ground under the rope (neither post is loaded)";
            // Half a metre below the attachment, then down to the ground, and never below the
            // water level.
            return GroundUnder(transform.position + Vector3.down * 0.5f);
        }

        /// <summary>A point on the ground next to the post at `end`, preferring the side away from `other`, if that post is loaded.</summary>
        private static bool ByPost(Vector3 end, Vector3 other, out Vector3 spot)
        {
            // When the post isn't loaded the method returns false and spot is unused; once the
            // post is found it always returns true.
            spot = end;
            var anchor = ZiplineAnchor.FindAt(end, ZiplineRope.EndTolerance);
            if (anchor == null || ZoneSystem.instance == null) return false;

            // Horizontal direction from the post away from the rope.
            Vector3 outward = end - other; outward.y = 0f;
            outward = outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.forward;

            // The lowest point of the post's solid colliders.
            float bottom = float.MaxValue;
            foreach (var collider in anchor.GetComponentsInChildren<Collider>())
                if (collider != null && collider.enabled && !collider.isTrigger) bottom = Mathf.Min(bottom, collider.bounds.min.y);
            // A post with no solid colliders uses its own position as its base.
            if (bottom == float.MaxValue) bottom = anchor.transform.position.y;

            // Right is outward turned 90° about the vertical. The four sides are tried in the
            // order away, towards the rope, right, left.
            Vector3 right = new Vector3(outward.z, 0f, -outward.x);
            Vector3[] sides = { outward, -outward, right, -right };

            // The first side whose ground is no more than 2.5 m below the post's base and above the water wins;
            // otherwise the side with the highest ground.
            bool fellBack = false;
            float highest = float.MinValue;
            foreach (var side in sides)
            {
                // Each probe starts 1.5 m above the base and 1.2 m out to the side, so the post's
                // own top isn't taken for the ground.
                Vector3 probe = new Vector3(end.x, bottom + 1.5f, end.z) + side * 1.2f;
                if (ZoneSystem.instance.GetSolidHeight(probe, out float ground, 0))
                {
                    // A side is taken at once if its ground is at most 2.5 m below the post's base
                    // and not under water.
                    if (ground >= bottom - 2.5f && ground >= ZoneSystem.instance.m_waterLevel) { spot = new Vector3(probe.x, ground, probe.z); return true; }
                    // Otherwise the highest ground found is kept, even if it is low or under
                    // water.
                    if (ground > highest) { highest = ground; fellBack = true; spot = new Vector3(probe.x, ground, probe.z); }
                }
            }
            // No ground found on any side: next to the post at the level of its base.
            if (!fellBack) spot = new Vector3(end.x, bottom, end.z) + outward * 1.2f;
            return true;
        }

        /// <summary>Solid ground under a point, but never below the water level.</summary>
        private static Vector3 GroundUnder(Vector3 at)
        {
            var zone = ZoneSystem.instance;
            if (zone == null) return at;
            if (zone.GetSolidHeight(at, out float ground, 0)) at.y = ground;
            else at.y = zone.GetGroundHeight(at);
            // The result is raised to the water level, so the point is never under water.
            if (at.y < zone.m_waterLevel) at.y = zone.m_waterLevel;
            return at;
        }

        #endregion

        #region Collisions

        /// <summary>
        /// Stops the player's collider from colliding with the solid colliders under `root`, remembering them to restore later.
        /// </summary>
        private void IgnoreCollidersOf(GameObject root)
        {
            if (root == null || m_playerCollider == null) return;
            foreach (var collider in root.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                Physics.IgnoreCollision(m_playerCollider, collider, true);
                // Each collider is remembered, so RestoreCollisions can undo exactly these. A
                // collider ignored twice appears twice in the list.
                m_ignored.Add(collider);
            }
        }

        private void RestoreCollisions()
        {
            if (m_playerCollider != null)
                foreach (var collider in m_ignored)
                    if (collider != null) Physics.IgnoreCollision(m_playerCollider, collider, false);
            m_ignored.Clear();
        }

        #endregion

        #region Sound

        /// <summary>
        /// Starts the ride's looping sound, parented under the attachment so it follows the character, and pitched
        /// and scaled with the speed. Turned off with RideSound; its loudness is set with SoundVolume.
        /// </summary>
        private void StartSound()
        {
            try
            {
                if (!ZiplinesPlugin.RideSound.Value) return;
                var prefab = Visuals.PullSoundPrefab;
                // A networked prefab is not used.
                if (prefab == null || prefab.GetComponent<ZNetView>() != null) return;

                // The sound is parented to the rider, so it moves with the ride and is destroyed
                // along with it.
                m_soundObject = Instantiate(prefab, transform.position + Vector3.up * ZiplinesPlugin.HangHeight.Value, Quaternion.identity, transform);
                m_audio = m_soundObject.GetComponentInChildren<AudioSource>();
                if (m_audio == null) return;
                m_audio.loop = true;
                // The game's own sound script, when the sound has one.
                m_sfx = m_audio.GetComponent<ZSFX>();
                if (m_sfx != null)
                {
                    // The modifiers are set before Play, so the first note already has the ride's
                    // pitch and volume.
                    UpdateSound();
                    // A script set to play on awake is already playing.
                    if (!m_sfx.m_playOnAwake) m_sfx.Play();
                }
                else
                {
                    // A plain clip's own pitch and volume, remembered so the ride is scaled on top of what the prefab is meant to
                    // sound like rather than replacing it.
                    m_basePitch = m_audio.pitch > 0.01f ? m_audio.pitch : 1f;
                    // Only a plain clip remembers its base values; the game's sound script is
                    // given modifiers instead.
                    m_baseVolume = m_audio.volume;
                    UpdateSound();
                    if (!m_audio.isPlaying) m_audio.Play();
                }
                // The check after 2 s is logged for at most three rides a session.
                if (s_soundLogged < 3)
                {
                    m_soundCheckAt = Time.time + 2f;
                    if (!s_soundNamed)
                    {
                        s_soundNamed = true;
                        ZiplinesPlugin.Log.LogInfo("Ride sound: " + prefab.name
                            + (m_sfx != null ? ", played by the game's sound script (its own pitch " + m_sfx.m_minPitch.ToString("0.00") + "-" + m_sfx.m_maxPitch.ToString("0.00")
                                + ", volume " + m_sfx.m_minVol.ToString("0.00") + "-" + m_sfx.m_maxVol.ToString("0.00") + "); the ride's speed and the volume setting are multiplied in."
                                : ", a plain sound (pitch " + m_basePitch.ToString("0.00") + ", volume " + m_baseVolume.ToString("0.00") +")."));
                    }
                }
            }
            catch (Exception e) { ZiplinesPlugin.Log.LogDebug("Ride sound failed: " + e.Message); }
        }

        /// <summary>Raises the pitch and volume of the sound with the rider's speed along the rope.</summary>
        private void UpdateSound()
        {
            // k is the speed as a fraction of the maximum speed, with a divisor of at least 1. For
            // example, 10 m/s with a maximum of 20 gives k = 0.5, a pitch of 1.05 and 75% of
            // SoundVolume.
            float k = Mathf.Clamp01(Mathf.Abs(m_v) / Mathf.Max(1f, ZiplinesPlugin.MaxSpeed.Value));
            float pitch = 0.75f + 0.6f * k;
            // Even at standstill the volume is 25% of the setting. Turning RideSound off in the
            // middle of a ride silences it without stopping it.
            float volume = (ZiplinesPlugin.RideSound.Value ? ZiplinesPlugin.SoundVolume.Value : 0f) * Mathf.Clamp01(0.25f + k);
            if (m_sfx != null)
            {
                m_sfx.SetPitchModifier(pitch);
                m_sfx.SetVolumeModifier(volume);
            }
            else
            {
                m_audio.pitch = m_basePitch * pitch;
                m_audio.volume = m_baseVolume * volume;
            }
            if (m_soundCheckAt > 0f && Time.time >= m_soundCheckAt)
            {
                m_soundCheckAt = 0f;
                s_soundLogged++;
                ZiplinesPlugin.Log.LogInfo("Ride sound after 2 s: " + (m_audio.isPlaying ? "playing" : "NOT playing") + " at volume " + m_audio.volume.ToString("0.00")
                    + ", pitch " + m_audio.pitch.ToString("0.00") + " (the ride asks for volume x" + volume.ToString("0.00") + ", pitch x" + pitch.ToString("0.00")
                    + " at " + Mathf.Abs(m_v).ToString("0.0") + " m/s, through " + (m_sfx != null ? "the game's sound script" : "the sound itself") + ")."
                    + (s_soundLogged >= 3 ? " (No more of these in the log.)" : ""));
            }
        }

        private void StopSound()
        {
            // The sound script is stopped before its object is destroyed.
            try { if (m_sfx != null) m_sfx.Stop(); }
            catch (Exception e) { ZiplinesPlugin.Log.LogDebug("Stopping the ride sound failed: " + e.Message); }
            if (m_soundObject != null) Destroy(m_soundObject);
            m_soundObject = null;
            m_audio = null;
            m_sfx = null;
        }

        #endregion

        #region IDoodadController

        /// <summary>
        /// Called when the player lets go: the ride ends and keeps its speed.
        /// </summary>
        public void OnUseStop(Player player)
        {
            // Letting go ends the ride with LetGo, unless the ride is already ending.
            if (!m_ending) End(EndReason.LetGo);
        }

        // Called while this is held; the input is stored here and acted on in FixedUpdate.
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { m_input = moveDir; m_block = block; m_look = lookDir; }

        #endregion

        #region IDoodadController boilerplate

        public Component GetControlledComponent() { return this; }

        public Vector3 GetPosition() { return transform.position; }

        /// <summary>
        /// The flag is checked first, so an ending ride is invalid even before its object is
        /// destroyed.
        /// </summary>
        public bool IsValid() { return !m_ending && this != null; }

        #endregion
    }
}
