/*
 * Repacks the triangles of world-space meshes into square uv atlases so each triangle gets its own
 * texture space. Every triangle is copied with three unshared vertices, rotated so its longest
 * edge comes first, and given half of a square block from UvMapArray sized by that edge and
 * pixelsPerMeter. When the current atlas has no room, its vertices become one new mesh and the
 * atlas restarts, until maxMapTextures meshes exist. EstimateUvUse applies the same sizing to
 * predict how much of one texture a mesh needs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Modules.TextureScanSystem
{
    public static class ScanUvMapping
    {
        /// <summary>
        /// Static scratch index list shared by every AddMeshAndClear call.
        /// </summary>
        private static List<int> _tempTris = new List<int>();
        //returns meshes with the same vertices as the source meshes..but with different texture coordinates...
        public static async Task<List<Mesh>> AssignMapUvs(List<Mesh> srcMeshes, int maxMapTextures, int textureWidth,
                                                      float pixelsPerMeter, System.Action<float> onProgress)
        {
            List<Mesh> dstMeshes = new List<Mesh>();
            // A null source list yields an empty list, which makes ProcessScan return null.
            if (srcMeshes == null)
            {
                return dstMeshes;
            }

            List<Vector3> dstVerts = new List<Vector3>();
            List<Vector2> dstUvs = new List<Vector2>();

            // One UvMapArray is reused for every atlas and reset after each flush.
            float sizeFactor = CalcSizeFactor(textureWidth, pixelsPerMeter);
            UvMapArray uvMapArray = new UvMapArray(textureWidth);

            float progressFactor = 1.0f / Mathf.Max(1, srcMeshes.Count);
            for (int i = 0; i < srcMeshes.Count; i++)
            {
                // Yields once per source mesh so large inputs do not block a frame.
                await Task.Yield();
                onProgress?.Invoke(i * progressFactor);

                Mesh m = srcMeshes[i];
                if (m != null)
                {
                    Vector3[] verts = m.vertices;
                    int[] tris = m.triangles;

                    for (int j = 0; j < tris.Length;) // j only advances once the triangle was added
                    {
                        Vector3 p1 = verts[tris[j]];
                        Vector3 p2 = verts[tris[j + 1]];
                        Vector3 p3 = verts[tris[j + 2]];

                        // On failure j stays put, so the same triangle is retried against the
                        // freshly reset atlas.
                        if (AddTriangle(dstMeshes, p1, p2, p3, dstVerts, dstUvs, sizeFactor, uvMapArray) == false)
                        {
                            // Flushing the pending vertices as a mesh before the reset keeps their
                            // uvs tied to the atlas they were packed into.
                            if (dstMeshes.Count < maxMapTextures)
                            {
                                Debug.Log("Adding src " + i + " dest mesh " + dstMeshes.Count + " with " + dstVerts.Count + " verts ");
                                AddMeshAndClear(ref dstMeshes, ref dstVerts, ref dstUvs);
                            }
                            else
                            {
                                // Leaves the rest of this source mesh unplaced; later source
                                // meshes still try the same full atlas.
                                Debug.Log("No room found for src " + i + " remaining (srcTris.Length - j)");
                                break;
                            }

                            uvMapArray.Reset();
                        }
                        else
                        {
                            j += 3; // as 3 verts were added...
                        }
                    }
                }
            }

            await Task.Yield();
            // Pending vertices become a mesh only below the cap; at the cap they are not turned
            // into a mesh.
            if (dstMeshes.Count < maxMapTextures)
            {
                Debug.Log("Adding final dest mesh " + dstMeshes.Count + " with " + dstVerts.Count + " verts ");
                AddMeshAndClear(ref dstMeshes, ref dstVerts, ref dstUvs);
            }
            else
            {
                Debug.Log("Some verts may have been dropped");
            }

            onProgress?.Invoke(1.0f);

            foreach (Mesh m in dstMeshes)
            {
                m.RecalculateBounds();
            }

            return dstMeshes;
        }


        /// <summary>
        /// Indices are simply 0..n-1 because vertices arrive in unshared triples.
        /// </summary>
        private static void AddMeshAndClear(ref List<Mesh> dstMeshes, ref List<Vector3> dstVerts, ref List<Vector2> dstUvs)
        {
            if (dstVerts.Count > 0)
            {
                Mesh dstMesh = new Mesh();
                // 32-bit indices allow more than 65535 vertices per atlas mesh.
                dstMesh.indexFormat = IndexFormat.UInt32;

                dstMesh.name = "MapMesh" + dstMeshes.Count;
                dstMesh.SetVertices(dstVerts);
                dstMesh.SetUVs(0, dstUvs);

                // construct a basic set of indices for this...
                _tempTris.Clear();
                for (int j = 0; j < dstVerts.Count; j++)
                {
                    _tempTris.Add(j);
                }
                dstMesh.SetIndices(_tempTris, MeshTopology.Triangles, 0, true, 0);
                dstMesh.RecalculateBounds();
                dstMesh.RecalculateNormals();

                dstMeshes.Add(dstMesh);
                dstVerts.Clear();
                dstUvs.Clear();
            }
        }

        /// <summary>
        /// Returns false only when the atlas has no block for this triangle; degenerate triangles
        /// count as handled without being added.
        /// </summary>
        private static bool AddTriangle(List<Mesh> dstMeshes, Vector3 p1, Vector3 p2, Vector3 p3, List<Vector3> dstVerts,
           List<Vector2> dstUvs, float sizeFactor, UvMapArray uvMapArray)
        {
            // Puts the longest edge between p1 and p2 so it lands on the block's diagonal.
            RotateBiggestFirst(ref p1, ref p2, ref p3, out float sl1, out float sl2, out float sl3);

            // The longest edge length times sizeFactor is the side of the needed square as a
            // fraction of the texture width.
            float category = sl1 * sizeFactor;

            // Zero-size triangles are treated as placed so the caller moves past them.
            if (category < Mathf.Epsilon)
            {
                return true;
            }

            int sortCategory = UvMapArray.SafeCategory(category);
            bool spaceFound = uvMapArray.GetSpace(sortCategory, out var botLeft, out var sideLength, out var spaceArea,
                                                  out var flipModule);
            if (!spaceFound)
            {
                //failed to find space
                Debug.Log("Failed to get Size " + category + " category " + sortCategory);
                return false;
            }

            //a flip module states that the triangle points the other way (usefull for 'packing' tighter)

            Vector2 uv1;
            Vector2 uv2;
            Vector2 uv3;
            // p1 and p2 land on the block's diagonal corners and p3 on the right-angle corner.
            AssigUvsWithinBlock(botLeft, sideLength, spaceArea, flipModule, out uv1, out uv2, out uv3);

            dstVerts.Add(p1);
            dstVerts.Add(p2);
            dstVerts.Add(p3);

            dstUvs.Add(uv1);
            dstUvs.Add(uv2);
            dstUvs.Add(uv3);

            return true;
        }

        /// <summary>
        /// Ignores packing gaps and sums half a power-of-two square per triangle.
        /// </summary>
        internal static float EstimateUvUse(Mesh mesh, int textureWidth, float pixelsPerMeter)
        {
            Vector3[] triSortedVerts = mesh.vertices;

            int[] triangles = mesh.triangles;

            int area = 0;

            float sizeFactor = CalcSizeFactor(textureWidth, pixelsPerMeter);

            for (int i = 0; i < triangles.Length; i += 3)
            {
                Vector3 p1 = triSortedVerts[triangles[i]];
                Vector3 p2 = triSortedVerts[triangles[i + 1]];
                Vector3 p3 = triSortedVerts[triangles[i + 2]];

                float sl1 = (p2 - p1).sqrMagnitude;
                float sl2 = (p3 - p2).sqrMagnitude;
                float sl3 = (p1 - p3).sqrMagnitude;

                // Uses squared lengths and one square root of the maximum; the size is clamped to
                // 0..1 before categorising.
                float nextStep = Mathf.Clamp01(Mathf.Sqrt(Mathf.Max(sl1, sl2, sl3)) * sizeFactor);
                int step = UvMapArray.SafeCategory(nextStep);

                // -step is used as a right shift of the width, floored at 1 pixel; width 1024 and
                // step -3 give 128 pixels, adding 128 * 128 / 2 = 8192.
                int scale = Mathf.Max(1, textureWidth >> Mathf.Min(31, -step));
                area += (scale * scale) >> 1;
            }

            // The pixel total divided by width squared; a single such triangle gives 8192 /
            // 1048576 ≈ 0.0078.
            return area / (float)(textureWidth * textureWidth);
        }

        /// <summary>
        /// Meters times pixelsPerMeter gives the diagonal length in pixels, and dividing by √2 ×
        /// width turns it into the side as a fraction of the texture; 1 m at 50 px/m and 1024 px
        /// gives about 0.0345.
        /// </summary>
        private static float CalcSizeFactor(int textureWidth, float pixelsPerMeter)
        {
            return pixelsPerMeter / (Mathf.Sqrt(2f) * textureWidth);
        }

        // takes the square and cuts along its diagonal...
        private static void AssigUvsWithinBlock(Vector2 botLeft, float width, float height, bool flip, out Vector2 uv1, out Vector2 uv2, out Vector2 uv3)
        {
            // Both variants put uv1 and uv2 on the diagonal and uv3 on a right-angle corner, the
            // flipped one on the opposite half of the block.
            if (flip)
            {
                uv1 = new Vector2(botLeft.x + width, botLeft.y);
                uv2 = new Vector2(botLeft.x, botLeft.y + height);
                uv3 = new Vector2(botLeft.x + width, botLeft.y + height);
            }
            else
            {
                
                uv1 = new Vector2(botLeft.x, botLeft.y + height);
                uv2 = new Vector2(botLeft.x + width, botLeft.y);
                uv3 = botLeft;
            }
        }

        /// <summary>
        /// Rotates the points cyclically, so winding order and facing are kept; if d1 ties for the
        /// longest edge nothing moves, and d2 wins a tie with d3.
        /// </summary>
        private static void RotateBiggestFirst(ref Vector3 p1, ref Vector3 p2, ref Vector3 p3, out float d1, out float d2, out float d3)
        {
            d1 = (p2 - p1).magnitude;
            d2 = (p3 - p2).magnitude;
            d3 = (p1 - p3).magnitude;

            // Example: lengths 1, 3, 2 rotate once so p2 becomes p1 and the lengths become 3, 2,
            // 1.
            if (d2 > d1 && d2 >= d3)
            {
                var tmp = p1;
                p1 = p2;
                p2 = p3;
                p3 = tmp;

                float tmp2 = d1;
                d1 = d2;
                d2 = d3;
                d3 = tmp2;
            }
            else if (d3 > d1 && d3 > d2)
            {
                var tmp = p3;
                p3 = p2;
                p2 = p1;
                p1 = tmp;

                float tmp2 = d3;
                d3 = d2;
                d2 = d1;
                d1 = tmp2;
            }
        }
    } // class ScanUvMapping
} // namespace Modules.TextureScanSystem
