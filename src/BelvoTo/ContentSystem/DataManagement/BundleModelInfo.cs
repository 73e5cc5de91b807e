/*
 * Declares an empty Unity component with no fields or behaviour of its own.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem.DataManagement
{
    public class BundleModelInfo : MonoBehaviour
    {
        
    }
}
