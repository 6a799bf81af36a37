/*
 * Draws one zipline rope between two endpoints kept in its networked object's data, and removes
 * the rope once an anchor post is gone. Spawn writes the ends and the sag into that data. On each
 * client, Update spots a new data revision, and Reload then rebuilds the RopePath and the line.
 * Ropes that have data join the static All list, which Connects searches. Only the owner runs the
 * post check, and MoveEnd and DestroyRope claim ownership first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ziplines
{
    // One rope per zipline. Its two endpoints are stored on it as custom data,
    // so every client ties exactly the same line between the same two anchors.
    public class ZiplineRope : MonoBehaviour
    {
        /// <summary>
        /// Keys under which the two endpoints and the sag factor are stored in the object's data.
        /// </summary>
        internal const string KeyA = "sylero_zl_a";
        internal const string KeyB = "sylero_zl_b";
        internal const string KeySag = "sylero_zl_sag";

        // How close a post has to be to an end of the rope to count as its anchor.
        internal const float EndTolerance = 0.4f;

        /// <summary>
        /// Holds each rope whose Start found network data; OnDestroy removes only those that were
        /// added.
        /// </summary>
        internal static readonly List<ZiplineRope> All = new List<ZiplineRope>();

        private const int LinePoints = 40;

        private readonly Vector3[] m_points = new Vector3[LinePoints];
        private ZNetView m_nview;
        private LineRenderer m_line;
        /// <summary>
        /// Starts at the largest value, so the first Update reloads unless the data revision
        /// happens to equal it.
        /// </summary>
        private uint m_revision = uint.MaxValue;
        private bool m_registered;
        private float m_nextCheck;
        private int m_missingStrikes;
        private float m_width;

        internal RopePath Path { get; private set; }

        internal float SagFactor
        {
            get
            {
                // Without valid network data the configured sag is returned; otherwise the stored
                // value is used, or 0.02 when none is stored.
                ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
                return zdo == null
                    ? ZiplinesPlugin.RopeSag.Value
                    : zdo.GetFloat(KeySag, 0.02f);
            }
        }

        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            // Without network data the rope is neither registered in All nor given a line
            // renderer.
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                return;
            }

            All.Add(this);
            m_registered = true;

            m_line = gameObject.AddComponent<LineRenderer>();
            m_width = ZiplinesPlugin.RopeWidth.Value;
            Visuals.SetupLine(m_line, m_width);
            m_line.positionCount = LinePoints;
            m_line.enabled = false;

            // The first post check runs eight seconds after Start, and later ones every 2.5
            // seconds.
            m_nextCheck = Time.time + 8f;
        }

        private void OnDestroy()
        {
            if (m_registered)
            {
                All.Remove(this);
            }
        }

        private void Update()
        {
            try
            {
                if (m_nview == null || !m_nview.IsValid())
                {
                    return;
                }

                ZDO zdo = m_nview.GetZDO();

                // Cheap: only does anything when the data actually changed.
                if (zdo.DataRevision != m_revision)
                {
                    m_revision = zdo.DataRevision;
                    Reload(zdo);
                }

                if (m_line != null && m_line.enabled)
                {
                    Visuals.RefreshLine(m_line);

                    // Width is only updated while the line is visible; a hidden line picks up the
                    // new width once it is shown again.
                    if (m_width != ZiplinesPlugin.RopeWidth.Value)
                    {
                        m_width = ZiplinesPlugin.RopeWidth.Value;
                        m_line.widthMultiplier = m_width;
                    }
                }

                if (Time.time >= m_nextCheck)
                {
                    m_nextCheck = Time.time + 2.5f;

                    // Only the client that owns the rope writes the data, which
                    // is otherwise shared, so nobody fights over it.
                    if (m_nview.IsOwner())
                    {
                        CheckStillTied();
                    }
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged at debug level and swallowed, so later frames still run.
                ZiplinesPlugin.Log.LogDebug($"Rope update failed: {e.Message}");
            }
        }

        private void Reload(ZDO zdo)
        {
            Vector3 a = zdo.GetVec3(KeyA, Vector3.zero);
            Vector3 b = zdo.GetVec3(KeyB, Vector3.zero);

            // Zero counts as unset, and ends under one metre apart are rejected: ends 0.8 m apart
            // give 0.64, below 1, so Path becomes null and the line is hidden.
            if (a == Vector3.zero || b == Vector3.zero || (a - b).sqrMagnitude < 1f)
            {
                Path = null;
                if (m_line != null)
                {
                    m_line.enabled = false;
                }
                return;
            }

            float sag = zdo.GetFloat(KeySag, 0.02f);
            Path = new RopePath(a, b, sag);

            if (m_line != null)
            {
                Path.Fill(m_points);
                m_line.SetPositions(m_points);
                m_line.enabled = true;
            }
        }

        // Looks for a zipline post near each end, and takes the rope down after
        // a post has been missing on three checks in a row.
        private void CheckStillTied()
        {
            // A rope with no usable path cannot lose a post, so any count is cleared.
            if (Path == null)
            {
                m_missingStrikes = 0;
                return;
            }

            // Either end missing adds one strike per check; a single check with both ends present
            // resets the count to zero.
            if (IsEndMissing(Path.A) || IsEndMissing(Path.B))
            {
                m_missingStrikes++;
                if (m_missingStrikes >= 3)
                {
                    ZiplinesPlugin.Log.LogInfo("Taking down a zipline rope whose post is gone.");
                    DestroyRope();
                }
            }
            else
            {
                m_missingStrikes = 0;
            }
        }

        // Only counts the ends when the area around them is loaded, so a post
        // that simply is not near any player is never read as a missing one.
        private static bool IsEndMissing(Vector3 point)
        {
            ZNetScene scene = ZNetScene.instance;
            // An unloaded area or a missing scene yields false, so the end is treated as present.
            if (scene == null || !scene.IsAreaReady(point))
            {
                return false;
            }
            return ZiplineAnchor.FindAt(point, EndTolerance) == null;
        }

        // Keeps an end glued to its anchor when the post is moved or rotated.
        internal void MoveEnd(Vector3 from, Vector3 to)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }

            ZDO zdo = m_nview.GetZDO();
            Vector3 a = zdo.GetVec3(KeyA, Vector3.zero);
            Vector3 b = zdo.GetVec3(KeyB, Vector3.zero);

            // 0.4 squared gives 0.16, which is compared against squared distances to avoid square
            // roots.
            const float NearSq = EndTolerance * EndTolerance;
            // End A is tested first, so if both ends lie near the old post position only A moves;
            // a position near neither end leaves the data unchanged.
            if ((a - from).sqrMagnitude <= NearSq)
            {
                a = to;
            }
            else if ((b - from).sqrMagnitude <= NearSq)
            {
                b = to;
            }
            else
            {
                return;
            }

            zdo.Set(KeyA, a);
            zdo.Set(KeyB, b);

            // The object is recentred on the new midpoint, both locally and in the network data,
            // matching where Spawn places it.
            Vector3 mid = (a + b) * 0.5f;
            transform.position = mid;
            zdo.SetPosition(mid);

            m_missingStrikes = 0;
        }

        internal void DestroyRope()
        {
            if (m_nview == null || !m_nview.IsValid() || ZNetScene.instance == null)
            {
                return;
            }

            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }

            ZNetScene.instance.Destroy(gameObject);
        }

        internal static ZiplineRope Spawn(Vector3 a, Vector3 b)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(ZiplinesPlugin.RopePrefabName);
            if (prefab == null)
            {
                ZiplinesPlugin.Log.LogError("The rope prefab is not registered.");
                return null;
            }

            GameObject go = Object.Instantiate(prefab, (a + b) * 0.5f, Quaternion.identity);
            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null)
            {
                return null;
            }

            ZDO zdo = nview.GetZDO();
            zdo.Set(KeyA, a);
            zdo.Set(KeyB, b);
            // Sag is copied from the config only here; later config changes do not alter existing
            // ropes, since Reload reads the stored value.
            zdo.Set(KeySag, ZiplinesPlugin.RopeSag.Value);

            return go.GetComponent<ZiplineRope>();
        }

        // True when some rope runs between the two given points.
        internal static bool Connects(Vector3 p, Vector3 q)
        {
            // Linear scan over every registered rope; ropes without a usable path are skipped.
            foreach (ZiplineRope rope in All)
            {
                RopePath path = rope.Path;
                // Each point must lie within EndTolerance of an end of the same rope.
                if (path != null && path.HasEnd(p, EndTolerance) && path.HasEnd(q, EndTolerance))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
