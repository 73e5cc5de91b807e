// The scene's animation editor (Unity's part: scenes and prefabs are not in the sources): the
// object selector and keyframe manager with the prefabs they instantiate, and the handles that
// move, turn and scale a viewer's object.
using BelvoTo.Synergy.Common.MRTKIntegration;
using Microsoft.MixedReality.Toolkit.UI;
using UnityEngine;
using VRMeetingRoom;
using VRMeetingRoom.AnimationSystem;

namespace Host
{
    public static partial class Scene
    {
        static partial void AnimationParts(ScenePart scene)
        {
            var editor = Add(scene.Root, "AnimationEditor", typeof(AnimationGhostObjectRenderer), typeof(AnimationObjectSelector), typeof(ObjectAnimationManager));
            var selector = editor.GetComponent<AnimationObjectSelector>();
            Set(selector, "_objectHighlightRenderer", editor.GetComponent<AnimationGhostObjectRenderer>());
            var manager = editor.GetComponent<ObjectAnimationManager>();
            Set(manager, "_referenceManager", scene.Start.GetComponent<ReferenceManager>());
            Set(manager, "_objectSelector", selector);
            // A keyframe's marker with its button panels.
            var point = Prefab("AnimationKeyframePoint", typeof(BoxCollider), typeof(ObjectAnimationKeyframePoint));
            foreach (var panel in new[] { "_keyframeUIObject", "_firstKeyframeButtonPanel", "_midKeyframeButtonPanel", "_lastKeyframeButtonPanel" })
                Set(point.GetComponent<ObjectAnimationKeyframePoint>(), panel, Add(point.transform, panel.TrimStart('_')));
            Set(manager, "_samplePointPrefab", point);
            Set(manager, "_animationPathPrefab", Prefab("AnimationPath", typeof(AnimationPathRenderer)));
            Set(manager, "_dataContainerPrefab", Prefab("AnimationDataContainer"));
            // A viewer's object (grabbed by the manipulator the content part gives it) has a collider and bounds handles.
            foreach (var component in new[] { typeof(BoxCollider), typeof(BoundsControlOverride) })
                scene.ViewerRoot.AddComponent(component);
        }
    }
}
