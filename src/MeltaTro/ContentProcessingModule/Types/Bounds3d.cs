/*
 * Holds an optional center and size, each of which may be absent.
 */
using System.Numerics;

namespace MeltaTro.ContentProcessingModule.Types
{
    public class Bounds3d
    {

        public Vector3? Center;
        public Vector3? Size;

    }
}
