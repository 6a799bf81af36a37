using UnityEngine;

namespace Ziplines
{
    /// <summary>
    /// The rope as a slightly sagging line between its two ends.
    ///
    /// Everything that must agree about where a rope is (drawing it, grabbing it, sliding
    /// along it, and the questions about whether one can be tied) reads it through one shared
    /// path: a table of sampled lengths for distances along it, cheap arithmetic for the shape
    /// itself. The drawn line is <see cref="Fill"/>ed from <see cref="PointT"/>, so a rider can
    /// never slide on a line that is shown in another place.
    ///
    /// The shape is a parabola: <c>point(t) = lerp(A, B, t) - up * 4 * depth * t * (1 - t)</c>,
    /// hanging lowest halfway along by a depth proportional to the distance between the ends.
    /// </summary>
    internal sealed class RopePath
    {
        // Enough for the rope to be read as a curve even on a long span, cheap enough to
        // build once and never again.
        private const int Samples = 64;

        public readonly Vector3 A;
        public readonly Vector3 B;
        public readonly float SagDepth;
        // The length along the sagging curve, summed over the samples, not the straight
        // distance between the ends.
        public readonly float Length;

        private readonly float[] m_distance;

        public RopePath(Vector3 a, Vector3 b, float sagFactor)
        {
            A = a;
            B = b;
            // The depth grows with the span: a sag factor of 0.05 over 40 m gives 2 m. A negative
            // factor becomes 0, a straight line.
            SagDepth = Mathf.Max(0f, sagFactor) * Vector3.Distance(a, b);
            m_distance = new float[Samples + 1];
            Vector3 previous = A;
            m_distance[0] = 0f;
            for (int i = 1; i <= Samples; i++)
            {
                Vector3 point = PointT((float)i / Samples);
                m_distance[i] = m_distance[i - 1] + Vector3.Distance(previous, point);
                previous = point;
            }
            // The 0.01 floor keeps divisions by Length finite when both ends are the same point.
            Length = Mathf.Max(0.01f, m_distance[Samples]);
        }

        public Vector3 PointT(float t)
        {
            // The clamp keeps every reader on the rope: a t outside [0,1] gives an end point.
            t = Mathf.Clamp01(t);
            return Vector3.LerpUnclamped(A, B, t) + Vector3.down * (4f * SagDepth * t * (1f - t));
        }

        /// <summary>The parameter of the point a given distance along the polyline from A, by floor-index binary search.</summary>
        public float TAt(float s)
        {
            if (s <= 0f) return 0f;
            if (s >= Length) return 1f;
            int low = 0;
            int high = Samples;
            while (high - low > 1)
            {
                int mid = (low + high) / 2;
                // Floor search: low ends at the last sample with distance ≤ s, and high = low + 1.
                if (m_distance[mid] <= s) low = mid; else high = mid;
            }
            float span = m_distance[high] - m_distance[low];
            // A zero-length span (ends at the same point) gives within = 0, never a divide by
            // zero.
            float within = span > 0.00001f ? (s - m_distance[low]) / span : 0f;
            // Straight-line interpolation between samples: s halfway through sample 10 of 64 gives
            // t = 10.5/64.
            return (low + within) / Samples;
        }

        public Vector3 PointAt(float s) => PointT(TAt(s));

        /// <summary>The rope's own direction at a distance along it (the tangent of the parabola).</summary>
        public Vector3 TangentAt(float s)
        {
            float t = TAt(s);
            // The sign is the same as in RopeGrab.ClosestT: up·(2t−1) is down·(1−2t).
            Vector3 tangent = B - A + Vector3.up * (4f * SagDepth * (2f * t - 1f));
            // A rope whose ends meet has no direction, so forward is used.
            return tangent.sqrMagnitude > 0.000001f ? tangent.normalized : Vector3.forward;
        }

        public bool HasEnd(Vector3 p, float tolerance) =>
            (A - p).sqrMagnitude <= tolerance * tolerance ||
            (B - p).sqrMagnitude <= tolerance * tolerance;

        public Vector3 OtherEnd(Vector3 p) =>
            (A - p).sqrMagnitude <= (B - p).sqrMagnitude ? B : A;

        /// <summary>Fills a ready-made array with the sampled curve, for the drawn line.</summary>
        public void Fill(Vector3[] points)
        {
            // The array needs at least two points; a single point would give last = 0 and a
            // division by zero, t = NaN.
            int last = points.Length - 1;
            for (int i = 0; i <= last; i++)
            {
                points[i] = PointT((float)i / last);
            }
        }
    }
}
