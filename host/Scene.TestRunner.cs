// The test runner of the start's scene (Unity's part: scenes are not in the sources): the screen canvas with
// the recorder and player of input sequences, and its cancel button, wired as the scene wires it to stop a
// playback.
using Synergy.TestRunner;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scene
    {
        static partial void TestRunnerParts(ScenePart scene)
        {
            var runner = Add(scene.Root, "TestRunner", typeof(Canvas), typeof(GraphicRaycaster), typeof(TestSequencePlayback)).GetComponent<TestSequencePlayback>();
            var cancel = Add(runner.transform, "CancelPlayback", typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<Button>();
            cancel.transform.localPosition = new Vector3(0, -400, 0); // at the screen's edge, clear of the app's fields
            cancel.onClick.AddListener(runner.SetHardBreak);
            Set(runner, "_cancelPlaybackBtn", cancel);
        }
    }
}
