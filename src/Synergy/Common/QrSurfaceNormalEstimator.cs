/*
 * Estimates which way the surface under a QR code faces from raycast hit points.
 * TryGetSurfaceForward collects points into a static list, uses random sampling to find the plane
 * that passes within 3 cm of the QR centre and has the most points within 1 cm of it, and then
 * refits that plane's normal from the covariance of those inliers. The normal's angle to world up
 * decides wall or floor. A wall normal is turned toward the camera and a floor normal upward. The
 * point list is static, so every caller and call shares it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.Common
{
    public class QrSurfaceNormalEstimator
    {
        /// <summary>
        /// Shared across calls: without the clear flag, new points are appended to those from
        /// earlier calls.
        /// </summary>
        private static readonly List<Vector3> FeaturePoints = new();
        private static readonly List<GameObject> DebugObjects = new();

        private const bool DebugOn = false;
        /// <summary>
        /// Inliers must lie within 1 cm of a candidate plane, and 200 random triples are tried.
        /// </summary>
        private const float RansacDistanceThreshold = 0.01f;
        private const int RansacIterations = 200;

        private const int MaxTotalFeaturePoints = 300;
        private const int MinimumRansacPoints = 10;
        /// <summary>
        /// A candidate plane is kept only if the QR centre lies within 3 cm of it.
        /// </summary>
        private const float MaxPlaneDistanceToQrCenter = 0.03f;
        
        public static bool TryGetSurfaceForward(Vector3 qrWorldCenterPosition, List<Vector3> featurePoints, Camera arCamera, out Vector3 planeForward, out bool isWall, bool clearExistingFeaturePoints = false)
        {
            planeForward = Vector3.forward;
            isWall = false;

            if (clearExistingFeaturePoints)
            {
                FeaturePoints.Clear();
            }

            FeaturePoints.AddRange(featurePoints);

            // Only when accumulating, the oldest points are trimmed: 280 stored plus 50 new is
            // 330, so the first 30 are removed.
            if (FeaturePoints.Count > MaxTotalFeaturePoints && !clearExistingFeaturePoints)
            {
                Debug.Log($"[QR] Clearing feature points. Added {featurePoints.Count} points to a total of {FeaturePoints.Count} points.");
                FeaturePoints.RemoveRange(0, FeaturePoints.Count - MaxTotalFeaturePoints);
                Debug.Log($"[QR] Feature points now at {FeaturePoints.Count}.");
            }

            foreach (var obj in DebugObjects)
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
            DebugObjects.Clear();

            DebugCube(qrWorldCenterPosition, 0.025f, Color.blue);
            
            foreach (var point in FeaturePoints)
            {
                DebugCube(point, 0.00175f, Color.red);
            }

            var plane = FindBestPlaneInliers(FeaturePoints, qrWorldCenterPosition);
            
            foreach (var point in plane)
            {
                DebugCube(point, 0.0025f, Color.green);
            }

            Debug.Log($"[QR] Candidate points: {FeaturePoints.Count}, inliers: {plane.Count}");
            
            // Fewer than 10 inliers is treated as too weak to trust a normal.
            if (plane.Count < MinimumRansacPoints)
            {
                Debug.LogWarning($"[QR] Failed to find enough inliers for surface normal estimation. Points: {FeaturePoints.Count}, inliers: {plane.Count}");
                return false;
            }

            Vector3 normal;
            // The centroid is taken over the inliers only, so outliers do not shift the centre
            // used for the covariance.
            if (!TryFitPlane(plane, CalculateCentroid(plane), out normal))
            {
                Debug.LogWarning($"[QR] Could not fit points to plane");
                return false;
            }
            
            // A normal at least about 45° from vertical counts as a wall: a normal 30° above
            // horizontal gives |dot| = 0.5, so it is a wall, while (0, 1, 0) gives 1 and is a
            // floor.
            float abs = Mathf.Abs(Vector3.Dot(normal.normalized, Vector3.up));
            const float max = 0.707f; // ~45 degrees
            isWall = abs <= max;

            if (isWall)
            {
                // The fitted normal's sign is arbitrary, so a wall normal is flipped to point
                // toward the camera and a floor normal to point up.
                var toCamera = arCamera.transform.position - qrWorldCenterPosition;
                if (Vector3.Dot(normal, toCamera) < 0f)
                {
                    normal = -normal;
                }
            }
            else
            {
                if (Vector3.Dot(normal, Vector3.up) < 0f)
                {
                    normal = -normal;
                }
            }
            
            planeForward = normal.normalized;

            foreach (var obj in DebugObjects)
            {
                obj.transform.LookAt(obj.transform.position + planeForward);
            }
            
            return true;
        }

        /// <summary>
        /// Each iteration picks three random indices, skips repeats and near-collinear triples, and
        /// rejects planes too far from the QR centre. It then counts points within 1 cm and keeps
        /// the largest set, with ties keeping the earlier one. The result is random, so repeated
        /// calls can differ, and it is empty when fewer than three points exist or no candidate
        /// survives.
        /// </summary>
        private static List<Vector3> FindBestPlaneInliers(List<Vector3> points, Vector3 qrCenterWorldPosition)
        {
            if (points.Count < 3)
            {
                return new List<Vector3>();
            }

            List<Vector3> best = new List<Vector3>();

            for (int i = 0; i < RansacIterations; i++)
            {
                // Randomly choose 3 distinct points
                int i0 = UnityEngine.Random.Range(0, points.Count);
                int i1 = UnityEngine.Random.Range(0, points.Count);
                int i2 = UnityEngine.Random.Range(0, points.Count);
                if (i0 == i1 || i0 == i2 || i1 == i2) continue;

                Vector3 p0 = points[i0], p1 = points[i1], p2 = points[i2];
                Vector3 candidateNormal = Vector3.Cross(p1 - p0, p2 - p0);
                if (candidateNormal.sqrMagnitude < 1e-6f) continue;

                // Normalize the computed normal
                candidateNormal.Normalize();

                // Check if plane contains (near) the QR code
                if (Mathf.Abs(Vector3.Dot(qrCenterWorldPosition - p0, candidateNormal)) > MaxPlaneDistanceToQrCenter) continue;

                // Gather inliers for this candidate
                List<Vector3> inliers = new List<Vector3>();
                foreach (var pt in points)
                {
                    float dist = Mathf.Abs(Vector3.Dot(pt - p0, candidateNormal));
                    if (dist <= RansacDistanceThreshold)
                        inliers.Add(pt);
                }

                // Keep the candidate with the largest inlier set
                if (inliers.Count > best.Count)
                    best = inliers;
            }

            return best;
        }

        /// <summary>
        /// Sums the covariance about the centroid. For points exactly on a plane the matrix has
        /// rank two, and the cross product of two independent columns lies along the normal. For
        /// points in the xz-plane, sxy = syy = syz = 0, so col0 × col2 = (0, sxz² − sxx·szz, 0),
        /// which points along y.
        /// </summary>
        private static bool TryFitPlane(List<Vector3> points, Vector3 centroid, out Vector3 normal)
        {
            normal = Vector3.zero;
            if (points.Count < 3)
            {
                return false;
            }

            float sxx = 0f, sxy = 0f, sxz = 0f, syy = 0f, syz = 0f, szz = 0f;
            foreach (var p in points)
            {
                Vector3 d = p - centroid;
                sxx += d.x * d.x;
                sxy += d.x * d.y;
                sxz += d.x * d.z;
                syy += d.y * d.y;
                syz += d.y * d.z;
                szz += d.z * d.z;
            }

            // Columns of the covariance matrix as Vector3
            Vector3 col0 = new Vector3(sxx, sxy, sxz);
            Vector3 col1 = new Vector3(sxy, syy, syz);
            Vector3 col2 = new Vector3(sxz, syz, szz);

            // The eigenvector for the smallest eigenvalue is the plane normal.
            // Use the cross product of two columns, choose the biggest to avoid degeneracy.
            Vector3 n0 = Vector3.Cross(col0, col1);
            Vector3 n1 = Vector3.Cross(col0, col2);
            Vector3 n2 = Vector3.Cross(col1, col2);

            float m0 = n0.sqrMagnitude;
            float m1 = n1.sqrMagnitude;
            float m2 = n2.sqrMagnitude;

            if (m0 >= m1 && m0 >= m2)
            {
                normal = n0;
            }
            else if (m1 >= m0 && m1 >= m2)
            {
                normal = n1;
            }
            else
            {
                normal = n2;
            }

            // Check for degenerate covariance matrix (all cross products tiny)
            float trace = sxx + syy + szz;
            float traceSq = trace * trace;
            float maxSqMag = Mathf.Max(m0, Mathf.Max(m1, m2));

            // Degenerate input means near-identical points (trace near zero) or collinear points
            // (every cross product tiny relative to trace²). The fallback then uses the first
            // consecutive triangle with area, and fails if there is none.
            if (traceSq < 1e-20f || maxSqMag < traceSq * 1e-10f)
            {
                // Fallback: compute normal from the first non-degenerate triangle
                normal = Vector3.zero;
                for (int i = 0; i < points.Count - 2; i++)
                {
                    Vector3 edge1 = points[i + 1] - points[i];
                    Vector3 edge2 = points[i + 2] - points[i];
                    Vector3 candidate = Vector3.Cross(edge1, edge2);
                    if (candidate.sqrMagnitude > 1e-10f)
                    {
                        normal = candidate;
                        break;
                    }
                }
                if (normal.sqrMagnitude < 1e-20f)
                {
                    Debug.LogWarning($"[QR] Could not detect normal (trace={trace}, maxD={maxSqMag})");
                    return false;
                }
            }

            normal.Normalize();
            return true;
        }

        /// <summary>
        /// Divides by the count, so it needs at least one point; TryGetSurfaceForward only calls it
        /// with 10 or more inliers.
        /// </summary>
        private static Vector3 CalculateCentroid(List<Vector3> points)
        {
            Vector3 sum = Vector3.zero;
            foreach (var pt in points)
            {
                sum += pt;
            }

            return sum / points.Count;
        }

        private static void DebugCube(Vector3 position, float size, Color color)
        {
        }
    }
}
