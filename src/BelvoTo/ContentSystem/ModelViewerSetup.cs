using UnityEngine;
using BelvoTo.InternalBackend;
using System.Collections.Generic;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for 3d models.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    public class ModelViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// These animation fields take their defaults from the constructor, not from field
        /// initializers.
        /// </summary>
        public bool AnimationState;
        public float AnimationProgress;
        public bool AnimationReverse;
        public WrapMode AnimationWrapMode;
        public string AnimationClip;

        /// <summary>
        /// the model layer pre-v2.2.0 is saved as bytes and deser into a top-level dictionary and a set of children dictionary which represent the model layers
        /// this comes with a lot of issues with serialization so we no longer save dictionaries including nested classes as bytes
        /// </summary>
        public byte[] ModelLayerModel;
        /// <summary>
        /// The model layers are now saved as Dictionary of the model child name to bool (on or off)
        /// </summary>
        public Dictionary<string, bool> SimplifiedModelLayerModel;

        /// <summary>
        /// Defaults are playing, from the start, forwards and looping.
        /// </summary>
        public ModelViewerSetup()
        {
            AnimationState = true;
            AnimationProgress = 0f;
            AnimationReverse = false;
            AnimationWrapMode = WrapMode.Loop;
        }

        public override string ToString()
        {
            string result = "";
            result += $"AnimationState: {AnimationState}. \n";
            result += $"AnimationProgress: {AnimationProgress}. \n";
            result += $"AnimationReverse: {AnimationReverse}. \n";
            result += "AnimationWrapMode: " + AnimationWrapMode + ". \n";
            result += "AnimationClip: " + AnimationClip + ". \n";
            // Reports only whether the layer bytes are empty. SimplifiedModelLayerModel is not
            // included.
            result += $"ModelLayerModel - Empty?: {ModelLayerModel.IsNullOrEmpty()}.";

            return result;
        }
    }
}
