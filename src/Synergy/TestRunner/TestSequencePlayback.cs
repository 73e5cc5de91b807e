/*
 * Records mouse clicks and key presses with the time gap before each into a serializable list,
 * saves it as JSON, and replays it later through the UI event system. Recording runs in Update
 * while StartRecording's flag is on. PlaybackSequence loads a file and starts a coroutine that
 * waits each click's gap plus a buffer, raycasts the saved screen position to a button, toggle or
 * TMP input field, and sends it enter, click and exit events; key frames type into fields hit by
 * the latest click's raycast. ResetToNeutralState uses the matchmaker and user state that OnEnable
 * fetches asynchronously, so every start, playback and hard break needs that fetch finished.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BelvoTo.Multiplayer;

namespace Synergy.TestRunner
{
    public class TestSequencePlayback : MonoBehaviour
    {

        [SerializeField]
        private Button _cancelPlaybackBtn;

        /// <summary>
        /// Polled every frame by Update; set by StartRecording and cleared by StopRecording.
        /// </summary>
        private bool _isRecording;

        /// <summary>
        /// Invoked at the end of PlaybackRoutine; a run stopped by SetHardBreak never reaches it.
        /// </summary>
        private Action _sequenceDone;
        /// <summary>
        /// Optional extra sink that PushLog forwards every message to; each StartRecording or
        /// PlaybackSequence call replaces it, so passing null silences it.
        /// </summary>
        private Action<string> _log;
        /// <summary>
        /// Handle kept so SetHardBreak can stop the running playback.
        /// </summary>
        private Coroutine _sequencePlayback;

        private IMatchMaker _matchMaker;

        /// <summary>
        /// Frames being recorded or replayed; StartRecording replaces it with an empty one and
        /// PlaybackSequence with the deserialized file.
        /// </summary>
        private InputRecording _recording = new InputRecording();
        private SynergyUserState _userState;

        /// <summary>
        /// Checked at the top of each playback iteration and cleared when a new playback begins.
        /// </summary>
        private bool _hardBreak;

        /// <summary>
        /// Seconds added before each replayed click on top of the recorded gap, e.g. default 2 plus
        /// a recorded 0.5 gives a 2.5 s wait.
        /// </summary>
        private float _waitBuffer = 2.0f;

        /// <summary>
        /// Timestamps of the latest and previous recorded input; their difference becomes each
        /// frame's waitTime.
        /// </summary>
        private DateTime _nowInput = DateTime.Now;
        private DateTime _prevInput = DateTime.Now;

        /// <summary>
        /// Runs on every enable; the user state arrives only after the await completes, so it is
        /// null until then.
        /// </summary>
        private async void OnEnable()
        {
            _matchMaker = MatchMakerReference.Implementation;
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
        }

        // Update is called once per frame
        void Update()
        {
            if (_isRecording)
            {
                // Only the left button is recorded, and only as a screen position, not as a target
                // object.
                if (Input.GetMouseButtonDown(0))
                {
                    RecordClick();
                }

                // check for key input
                foreach (KeyCode code in Enum.GetValues(typeof(KeyCode)))
                {
                    // Mouse buttons are KeyCodes too, so skipping them keeps a click from being
                    // stored a second time as a key frame.
                    if ((code >= KeyCode.Mouse0) && (code <= KeyCode.Mouse6)) continue;

                    // Each key pressed this frame becomes its own frame, in enum order, with later
                    // ones getting a near-zero wait.
                    if (Input.GetKeyDown(code))
                    {
                        RecordKeyPress(code);
                    }
                }
            }
        }

        /// <summary>
        /// Records input for use in tests
        /// </summary>
        /// <param name="log">Logging information for console</param>
        public void StartRecording(Action<string> log = null)
        {
            _log = log;
            // Starts from the same neutral state that playback resets to, so replayed positions
            // land on the same screens.
            ResetToNeutralState();
            // Reset before the flag is set so the first frame's wait counts from this call, not
            // from an earlier session.
            ResetTimeCount();
            _isRecording = true;
            // Discards any earlier frames, so an unsaved recording is lost here.
            _recording = new InputRecording();
            PushLog("Recording started");
        }

        /// <summary>
        /// Stop input recording
        /// </summary>
        public void StopRecording()
        {
            // Frames stay in _recording, so SaveRecording can still be called afterwards.
            _isRecording = false;
        }

        /// <summary>
        /// Save the recording as a JSON
        /// </summary>
        /// <param name="path">Where to save the JSON</param>
        public void SaveRecording(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Pretty-printed through Unity's JsonUtility, which writes KeyCode values as numbers.
            var json = JsonUtility.ToJson(_recording, true);
            // Overwrites any existing file at path.
            File.WriteAllText(path, json);
            PushLog("Recording saved to: " + path);
        }

        /// <summary>
        /// Runs the test sequence from an already recorded json
        /// </summary>
        /// <param name="path">Which JSON to use</param>
        /// <param name="sequenceDone">Which function to call on sequence done</param>
        /// <param name="waitBuffer">Wait time buffer between events</param>
        /// <param name="log">Logging information for console</param>
        public void PlaybackSequence(string path, Action sequenceDone, float waitBuffer = 2.0f, Action<string> log = null)
        {
            // Cleared first so a break left over from an earlier run cannot end this one
            // immediately.
            _hardBreak = false;

            _log = log;
            _waitBuffer = waitBuffer;
            _sequenceDone = sequenceDone;
            ResetToNeutralState();
            PushLog("Starting playback");

            // A missing file only logs; the coroutine never starts and sequenceDone is never
            // called.
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                _recording = JsonUtility.FromJson<InputRecording>(json);
                // Handle stored so SetHardBreak can stop this run.
                _sequencePlayback = StartCoroutine(PlaybackRoutine());
            }
            else
            {
                PushLog("No sequence found at location -> " + path);
            }
        }

        /// <summary>
        /// Converts keycode to string
        /// </summary>
        /// <param name="keyCode">Keycode coverted</param>
        /// <returns></returns>
        private String KeyCodeToString(KeyCode keyCode)
        {
            // Letters always come out lowercase, e.g. KeyCode.Q gives "q".
            if (keyCode >= KeyCode.A && keyCode <= KeyCode.Z)
                return keyCode.ToString().ToLower();

            // Subtracting Alpha0 gives the digit itself, e.g. Alpha7 minus Alpha0 is 7, printed as
            // "7".
            if (keyCode >= KeyCode.Alpha0 && keyCode <= KeyCode.Alpha9)
                return (keyCode - KeyCode.Alpha0).ToString();

            if (keyCode == KeyCode.Space)
                return " ";

            // The playback loop handles Backspace before calling this method.
            if (keyCode == KeyCode.Backspace)
                return "";

            // special characters
            if (keyCode == KeyCode.Underscore)
                return "_";

            // Any other key maps to null, which the playback loop skips without typing anything.
            return null;
        }

        /// <summary>
        /// Records a click to UI
        /// </summary>
        private void RecordClick()
        {
            // Screen pixels, replayed unchanged, so the same resolution and layout are needed for
            // the click to reach the same element.
            Vector3 mousePos = Input.mousePosition;

            _prevInput = _nowInput;
            _nowInput = DateTime.Now;
            // Seconds since the previous input, e.g. a click 1.5 s after the last key stores
            // waitTime 1.5.
            float timeElapseSec = (float)_nowInput.Subtract(_prevInput).TotalSeconds;

            _recording.inputs.Add(new InputFrame()
            {
                click = true,
                x = mousePos.x,
                y = mousePos.y,
                waitTime = timeElapseSec
            });

            PushLog("Click recorded at: " + mousePos.ToString());

        }

        /// <summary>
        /// Record a key press
        /// </summary>
        /// <param name="keyDown">Which keycode was pressed</param>
        private void RecordKeyPress(KeyCode keyDown)
        {
            _prevInput = _nowInput;
            _nowInput = DateTime.Now;
            float timeElapseSec = (float)_nowInput.Subtract(_prevInput).TotalSeconds;

            // Key frames leave x and y at zero; playback ignores them for keys.
            _recording.inputs.Add(new InputFrame()
            {
                click = false,
                key = keyDown,
                waitTime = timeElapseSec
            });

            PushLog("Key recorded " + keyDown.ToString());
        }

        /// <summary>
        /// Resets the app to a state where the app can receive input
        /// </summary>
        public void ResetToNeutralState()
        {

            // Leaves any multiplayer room and forces the flow, login, network and Photon states to
            // fixed values.
            _matchMaker.LeaveRoom();
            _userState.UserFlowState.Set(SynergyUserState.FlowState.Normal, false);
            _userState.UserLoginState.Set(SynergyUserState.LoginState.HasAppSettings, true);
            _userState.ConnectionState.Set(SynergyUserState.NetworkState.Connected, true);
            _userState.PhotonState.Set(SynergyUserState.PhotonConnectionState.Connected, true);
        }

        /// <summary>
        /// Reset time counters
        /// </summary>
        private void ResetTimeCount()
        {
            // Both set to now, so the next recorded input's wait is measured from this call.
            _nowInput = DateTime.Now;
            _prevInput = DateTime.Now;
        }


        /// <summary>
        /// Actually plays the test sequence back, very flimsy and very restricting.
        /// Cross platform would be iffy as UI positions wiley based on resolution, but using relative input this could work on WebXR
        /// </summary>
        /// <returns></returns>
        IEnumerator PlaybackRoutine()
        {
            PushLog("Running sequence");

            // Kept across iterations: key frames type into whatever the latest click's raycast
            // hit, and before any click it is empty, so keys do nothing.
            var results = new List<RaycastResult>();
            // The element clicked last; it gets its pointer-exit only after the next element has
            // been clicked.
            GameObject previousObject = null;

            // Count taken once, so the loop runs over the frames loaded at start.
            int inputCount = _recording.inputs.Count;

            // Gives the reset state a second to settle before the first frame.
            yield return new WaitForSeconds(1f);

            int inputIndex = 0;

            while (inputIndex < inputCount)
            {
                // Ends the loop early; the completion log and sequenceDone still run afterwards.
                if(_hardBreak)
                {
                    break;
                }

                InputFrame input = _recording.inputs[inputIndex];

                if (input.click)
                {
                    
                    // The buffer is added to every click, so total playback time grows by
                    // _waitBuffer per click.
                    yield return new WaitForSeconds((input.waitTime + _waitBuffer));  // Add some buffer to make sure all platforms pass

                    PointerEventData pointerEvent = new PointerEventData(EventSystem.current);
                    pointerEvent.position = new Vector2(input.x, input.y); // raise or lower depending on target platform

                    // A fresh list replaces the previous hits, which the following key frames then
                    // use.
                    results = new List<RaycastResult>();
                    EventSystem.current.RaycastAll(pointerEvent, results);
                    GameObject currentObject = null;

                    foreach (var result in results)
                    {
                        var go = result.gameObject;
                        if (go != null)
                        {
                            // check if the hit object is a button
                            var button = go.GetComponentInParent<Button>();
                            var toggle = go.GetComponentInParent<Toggle>();
                            var tmpField = go.GetComponentInParent<TMP_InputField>();

                            // Later checks overwrite earlier ones, so an input field wins over a
                            // toggle, and a toggle over a button, when one hit sits under several.
                            if (button != null)
                            {
                                currentObject = button.gameObject;
                            }
                            if (toggle != null)
                            {
                                currentObject = toggle.gameObject;
                            }
                            if(tmpField != null)
                            {
                                currentObject = tmpField.gameObject;
                            }

                            if (currentObject != null)
                            {
                                // Simulate pointer enter
                                ExecuteEvents.Execute(currentObject.gameObject, pointerEvent, ExecuteEvents.pointerEnterHandler);
                                PushLog("Mouse entered UI button: " + currentObject.gameObject.name);

                                // Pause between enter and click lets hover visuals react before
                                // the click.
                                yield return new WaitForSeconds(0.2f);

                                // Simulate pointer click (press and release)
                                ExecuteEvents.Execute(currentObject.gameObject, pointerEvent, ExecuteEvents.pointerClickHandler);
                                PushLog("Clicked on UI button: " + currentObject.gameObject.name);

                                yield return new WaitForSeconds(1.0f);

                                // Simulate pointer exit
                                if (previousObject != null)
                                {
                                    ExecuteEvents.Execute(previousObject.gameObject, pointerEvent, ExecuteEvents.pointerExitHandler);
                                    PushLog("Mouse exited UI button: " + previousObject.gameObject.name);
                                }

                                previousObject = currentObject;
                                // Only the first matching hit is clicked; non-matching hits fall
                                // through to the next result, and if none match nothing is
                                // clicked.
                                break;

                            }
                        }
                    }
                    currentObject = null;
                }
                else // take char input
                {           
                    PushLog("Pressing " + input.key.ToString());

                    foreach (var result in results)
                    {
                        var go = result.gameObject;
                        if (go != null)
                        {
                            // Fields are searched below each hit object, unlike the click path,
                            // which searches parents.
                            InputField field = go.GetComponentInChildren<InputField>();
                            TMP_InputField tmpField = go.GetComponentInChildren<TMP_InputField>();

                            // Removes the last character of the first non-empty field found; an
                            // empty field is skipped and the next hit tried.
                            if (input.key == KeyCode.Backspace)
                            {
                                if (field != null && field.text.Length > 0)
                                {
                                    field.text = field.text.Substring(0, field.text.Length - 1);
                                    // Label refresh and onValueChanged are triggered explicitly
                                    // after the direct text assignment.
                                    field.ForceLabelUpdate();
                                    field.onValueChanged.Invoke(field.text);
                                    break;
                                }

                                if (tmpField != null && tmpField.text.Length > 0)
                                {
                                    tmpField.text = tmpField.text.Substring(0, tmpField.text.Length - 1);
                                    tmpField.ForceLabelUpdate();
                                    tmpField.onValueChanged.Invoke(tmpField.text);
                                    break;
                                }
                            }
                            else
                            {
                                var keyCode = KeyCodeToString(input.key);
                                if (!string.IsNullOrEmpty(keyCode))
                                {
                                    // A legacy InputField on the same hit is preferred over a TMP
                                    // field, and the character goes to one field only.
                                    if (field != null)
                                    {
                                        field.text += keyCode;
                                        field.ForceLabelUpdate();
                                        field.onValueChanged.Invoke(field.text);
                                        break;
                                    }
                                    else if (tmpField != null)
                                    {
                                        tmpField.text += keyCode;
                                        tmpField.ForceLabelUpdate();
                                        tmpField.onValueChanged.Invoke(tmpField.text);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Key frames ignore their recorded waitTime and the buffer and use this fixed
                    // 0.1 s gap.
                    yield return new WaitForSeconds(0.1f);
                }
                inputIndex++;
            }


            PushLog("Playback complete.");

            // One-second pause before signalling completion.
            yield return new WaitForSeconds(1.0f);
            _sequenceDone?.Invoke();
        }

        /// <summary>
        /// Pre-made log reporting function, used internally
        /// </summary>
        /// <param name="msg">What type of log is being pushed</param>
        private void PushLog(string msg)
        {
            // Prefix marks test-runner lines in the Unity console; the optional sink gets the bare
            // message.
            Debug.Log("[Test Runner] " + msg);

            _log?.Invoke(msg);
        }

        /// <summary>
        /// Used for ungraceful exit
        /// </summary>
        public void SetHardBreak()
        {
            // Set before stopping, so a routine resumed in the same frame still exits at its next
            // check.
            _hardBreak = true;

            // Null when no playback has started yet.
            if (_sequencePlayback != null)
            {
                StopCoroutine(_sequencePlayback);
            }

            ResetTimeCount();
            // Returns the app to the neutral state after the interrupted run, without calling
            // sequenceDone.
            ResetToNeutralState();
        }
    }

    /// <summary>
    /// One recorded input: click frames use x and y, key frames use key, and waitTime holds the
    /// seconds since the previous input.
    /// </summary>
    [Serializable]
    public class InputFrame
    {
        public bool click;
        public KeyCode key;
        public float x;
        public float y;
        public float waitTime;
    }

    /// <summary>
    /// Wrapper class, because JsonUtility cannot serialize a bare list as its root object.
    /// </summary>
    [Serializable]
    public class InputRecording
    {
        public List<InputFrame> inputs = new List<InputFrame>();
    }
}
