/*
 * Empty marker component that ReparentWithDrawingContainer looks up to find the object grouping
 * reparented drawings.
 */
using UnityEngine;

namespace BelvoTo.DrawingSystem
{
    public class DrawingObject : MonoBehaviour
    {
        
    }
}
