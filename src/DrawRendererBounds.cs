/*
 * When the object is selected in the editor, draws its renderer's bounds: yellow for the local
 * bounds placed through the object's transform, blue for the world-space axis-aligned bounds, each
 * with a line from the object's origin to the box center.
 */
using UnityEngine;

public class DrawRendererBounds : MonoBehaviour
{
    public void OnDrawGizmosSelected()
    {
        var renderer = GetComponent<Renderer>();
        if (renderer == null)
        {
            return;
        }

        var gizmosMatrixPrevious = Gizmos.matrix;

        var localBounds = renderer.localBounds; 
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube(localBounds.center,localBounds.size );
        Gizmos.DrawLine(Vector3.zero,localBounds.center);

        var worldBounds = renderer.bounds; 
        // World bounds are already in world space, so the transform matrix must be dropped here.
        Gizmos.matrix = Matrix4x4.identity;
        Gizmos.color = Color.blue;
        Gizmos.DrawWireCube(worldBounds.center,worldBounds.size);
        Gizmos.DrawLine(transform.position,worldBounds.center);

        Gizmos.matrix = gizmosMatrixPrevious;
    }
}
