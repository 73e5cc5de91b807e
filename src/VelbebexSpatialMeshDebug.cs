/*
 * Declares a MonoBehaviour with no fields or methods of its own.
 */
using Unity.XR.PXR;
using UnityEngine;

public class VelbebexSpatialMeshDebug : MonoBehaviour
{
}
