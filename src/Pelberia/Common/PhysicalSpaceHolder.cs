using UnityEngine;

namespace Pelberia.Common
{
    /// <summary>
    /// Marks the object that stands for the physical room inside a physical (AR) content space; it
    /// is placed at the space's origin and removed with the space.
    /// </summary>
    public class PhysicalSpaceHolder : MonoBehaviour
    {
    }
}
