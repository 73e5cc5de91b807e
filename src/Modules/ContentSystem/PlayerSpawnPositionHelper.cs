/*
 * Chooses a standing point and yaw for the player near the content. For each viewer's bounds it
 * tries 16 headings, placing a candidate back from the bounds' centre by the XZ half-diagonal plus
 * 1.5 m. Candidates inside, or within 1.5 m of, any bounds are dropped. The rest are scored by
 * ScoreCandidate, and the highest is kept. The returned height is the lowest bounds bottom among
 * all the content.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Math;
using BelvoTo.Utilities;

namespace Modules.ContentSystem {
    public static class PlayerSpawnPositionHelper {
        public const float VisionOSHeightFromFloor = 1.7f;
        public const float DefaultHeightFromFloor = 1.5f;
        public const float DefaultTabletHeightFromFloor = 1.25f;

        private const float SweetSpotDistanceFromBounds = 1.5f;
        private const int YawSteps = 16; // 22.5° increments

        /// <summary>
        /// Finds a position + yaw pointing at the provided content viewers
        /// </summary>
        public static (Vector3 position, float yaw) FindSpawnPose(List<IContentViewer> contentViewers) {
            // Compute 3D bounds in world space per content viewer.
            var contentBoundsInfo = ContentBoundsHelper.GetContentBoundsInfoForPlacement(contentViewers, true);

            // Because every viewer yields an entry, this branch is reached only when the viewer
            // list is empty.
            if(contentBoundsInfo.Count == 0) {
                // Fallback default
                return (Vector3.zero, 0f);
            }

            var candidates = new List<(Vector2 pos, Vector2 forward, float yaw, ContentBoundsInfo boundsInfo)>();

            foreach (var contentInfo in contentBoundsInfo) {
                var info = contentInfo;
                for (var i = 0; i < YawSteps; i++) {
                    // Yaw steps by 22.5°. Forward is (sin, cos), so yaw 0 points along +Z and yaw
                    // 90 along +X.
                    var yawDeg = i * (360f / YawSteps);
                    var forward = new Vector2(Mathf.Sin(yawDeg * Mathf.Deg2Rad), Mathf.Cos(yawDeg * Mathf.Deg2Rad)); // forward XZ
                    // Example: centre (0,0) with XZ extents (1,1) gives a half-diagonal of about
                    // 1.414, so yaw 0 places the candidate at (0, -2.914), looking along +Z toward
                    // the centre.
                    var pos = info.CenterXZ - forward * (info.Bounds.extents.XZ().magnitude + SweetSpotDistanceFromBounds);
                    candidates.Add((pos, forward, yawDeg, info));
                }
            }

            // If no candidate survives the filter, the result is XZ (0,0) with yaw 0, still at
            // groundY.
            var bestScore = float.NegativeInfinity;
            var bestPos = Vector2.zero;
            var bestYaw = 0f;

            foreach (var candidate in candidates) {
                var validStart = true; // valid position starts as valid, until proven otherwise

                // Check if outside the content bounds
                foreach (var contentInfo in contentBoundsInfo) {
                    // Every candidate is checked against all viewers' bounds, not only the bounds
                    // it was generated from.
                    if (VectorUtil.PointInsideBoundsXZ(candidate.pos, contentInfo.Bounds) || VectorUtil.DistanceToBoundsXZ(candidate.pos, contentInfo.Bounds) < SweetSpotDistanceFromBounds) {
                        validStart = false;
                        break;
                    }
                }

                if (!validStart) continue;

                var score = ScoreCandidate(candidate.pos, candidate.forward, contentBoundsInfo);

                // The strict comparison keeps the earliest of equally scored candidates, which
                // means the earliest viewer and the lowest yaw.
                if (score <= bestScore) continue;
                bestScore = score;
                bestPos = candidate.pos;
                bestYaw = candidate.yaw;
            }

            // Lowest y position of the content is used as ground
            var groundY = float.PositiveInfinity;
            foreach (var contentInfo in contentBoundsInfo) {
                // The list is non-empty here, so groundY always ends finite.
                groundY = Mathf.Min(groundY, contentInfo.Bounds.min.y);
            }

            return (bestPos.XYZ(groundY), bestYaw);
        }

        /// <summary>
        /// Per object, a centre ahead (dot &gt; 0) adds the dot plus distance/1.5 clamped to 1, and
        /// a centre behind subtracts 0.5. Every object adds align * 2, and each object ahead adds
        /// 0.25 more. Example: one object 2.9 m straight ahead, with the same forward as the
        /// candidate, scores 1 + 1 + 2 + 0.25 = 4.25.
        /// </summary>
        private static float ScoreCandidate(Vector2 position, Vector2 forward, List<ContentBoundsInfo> contentInfos) {
            var score = 0f;
            var facingCnt = 0;

            foreach (var contentInfo in contentInfos) {
                var toObject = (contentInfo.CenterXZ - position);
                var toObjectMagnitude = toObject.magnitude;
                // Centres within 0.01 m are skipped to avoid normalizing a near-zero vector, so
                // they add nothing, not even alignment.
                if (toObjectMagnitude < 0.01f) continue;

                var dot = Vector2.Dot(forward, toObject.normalized);
                var objectForwardDotMatch = Vector2.Dot(forward, contentInfo.Forward);

                if (dot > 0) {
                    facingCnt++;
                    score += dot; // reward facing forward
                    score += Mathf.Clamp01(toObjectMagnitude / SweetSpotDistanceFromBounds); // reward proximity
                }
                else {
                    score -= 0.5f;
                }

                // Prefer aligning with the object's forward (face the object)
                var align = (objectForwardDotMatch + 1f) / 2f; // 0..1
                // Matching directions earn the largest bonus and opposite directions the smallest.
                score += align * 2f;
            }

            // Encourage facing more objects
            score += facingCnt * 0.25f;
            return score;
        }
    }
}
