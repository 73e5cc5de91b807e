using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BelvoTo.Utilities.Physics
{
    /// <summary>
    /// Restyles the meshes below it, as for a scanned environment: one material for the surfaces,
    /// optionally flat-shaded triangles and their edges drawn as lines.
    /// </summary>
    public class MeshTransmogrifier : MonoBehaviour
    {
        public void Modify(Material material, Material lineMaterial, bool flattenTriangles, bool drawLines)
        {
            foreach (var filter in GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || filter.sharedMesh == null)
                {
                    continue;
                }

                var mesh = filter.mesh;
                var triangles = mesh.triangles;
                if (flattenTriangles)
                {
                    // Every triangle gets vertices of its own, so its normal is not shared.
                    var vertices = mesh.vertices;
                    mesh.vertices = triangles.Select(index => vertices[index]).ToArray();
                    triangles = Enumerable.Range(0, triangles.Length).ToArray();
                    mesh.triangles = triangles;
                    mesh.RecalculateNormals();
                }

                if (drawLines && lineMaterial != null)
                {
                    var lines = new List<int>();
                    for (var i = 0; i + 2 < triangles.Length; i += 3)
                    {
                        lines.AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 1], triangles[i + 2], triangles[i + 2], triangles[i] });
                    }
                    mesh.subMeshCount = 2;
                    mesh.SetIndices(lines.ToArray(), MeshTopology.Lines, 1);
                    renderer.sharedMaterials = new[] { material, lineMaterial };
                }
                else
                {
                    renderer.sharedMaterial = material;
                }
            }
        }
    }
}
