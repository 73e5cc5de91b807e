/*
 * Holds the importer-reported size figure for a model's animation clips.
 */
using UnityEngine;
namespace BelvoTo.ModelImportExport
{
    public class MILAREXAnimationInfo : MonoBehaviour
    {
        public long EstimatedAnimationSize;

    }
}
