/*
 * Declares a MonoBehaviour with no fields or methods of its own.
 */
using TMPro;
using Unity.XR.PXR;
using UnityEngine;
using UnityEngine.Rendering;

public class VelbebexCameraFrameTest : MonoBehaviour
{
}
