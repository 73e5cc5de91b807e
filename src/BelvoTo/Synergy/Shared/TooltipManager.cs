/*
 * Tracks which tooltip trigger each pointer is over and opens one TooltipDisplay per trigger after
 * a hover delay. _activeTriggers maps pointer ids to a TriggerInfo, and _allTriggers maps triggers
 * to the same TriggerInfo, which lists every pointer on it, so several pointers share one display.
 * Triggers call the enter and exit methods to update these maps. Update opens a display once the
 * delay passes, or at once for triggers that ask for it, and closes displays that time out. A
 * destroyed display calls back to remove its entries, and the component disables itself while no
 * trigger is tracked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Synergy.Shared
{
    public class TooltipManager : MonoBehaviour
    {
        /// <summary>
        /// Seconds from the first hover until the display opens.
        /// </summary>
        [SerializeField]
        float _showAfterSeconds = 1f;
        [SerializeField]
        float _fadeInSeconds = 0.3f;
        [SerializeField]
        float _fadeOutSeconds = 0.1f;

        /// <summary>
        /// Seconds a display may stay open when its trigger allows a time-out.
        /// </summary>
        [SerializeField]
        float _showMaxTime = 1f;

        [SerializeField]
        private TooltipDisplay _tooltipPrefab;

        /// <summary>
        /// Set in Awake, so the most recently awakened instance is the one exposed.
        /// </summary>
        public static TooltipManager Instance { get; private set; }
        public event Action<GameObject> OnToolTipInitialized;

        public class TriggerInfo
        {
            public SynergyTooltipTrigger Trigger;
            public RectTransform Rect;
            public string Tip;

            public TooltipDisplay Display;

            /// <summary>
            /// Pointer ids currently over this trigger; when the list empties, the display is
            /// closed.
            /// </summary>
            public List<int> Pointers = new List<int>();

            /// <summary>
            /// Set only when the TriggerInfo is created, so the show delay counts from the first
            /// hover.
            /// </summary>
            public float TriggerTime { get; internal set; }
            /// <summary>
            /// Time the display opened, which Update compares against _showMaxTime.
            /// </summary>
            internal float OpenTime;
            public bool TimeOutEnabled = true;

            internal void UpdateDisplay()
            {
                if(Display != null)
                {
                    Display.UpdateInfo();
                }
            }

            internal void CloseDisplay(float closeTime)
            {
                if (Display != null)
                {
                    Display.Close(closeTime);
                    // The trigger is notified only if a display existed.
                    Trigger?.OnCloseTooltipDisplay();
                }
            }

            internal void OpenDisplay(TooltipDisplay tooltipPrefab, float fadeInSeconds, float fadeOutSeconds, Action<TriggerInfo> onDisplayDestroyed, Action<GameObject> onToolTipInitialized = null)
            {
                if (Rect != null)
                {
                    // The display is created as a child of the trigger rect; TooltipDisplay then
                    // moves itself onto the root canvas.
                    Display = Instantiate(tooltipPrefab, Rect, false);
                    Display.Init(fadeInSeconds, fadeOutSeconds, this, onDisplayDestroyed);
                    onToolTipInitialized?.Invoke(Display.transform.gameObject);
                    Trigger?.OnOpenTooltipDisplay();
                }
            }
        }

        Dictionary<int, TriggerInfo> _activeTriggers = new Dictionary<int, TriggerInfo>();
        Dictionary<SynergyTooltipTrigger, TriggerInfo> _allTriggers = new Dictionary<SynergyTooltipTrigger, TriggerInfo>();

        void Awake()
        {
            Instance = this;
        }

        internal void UpdateDisplay(SynergyTooltipTrigger tooltipTrigger, int pointerId, string toolTip)
        {
            TriggerInfo tInfo;
            if (_activeTriggers.TryGetValue(pointerId, out tInfo))
            {
                // Only a pointer that is already tracked is updated; calls for other pointers are
                // ignored.
                toolTip = toolTip.Trim();
                tInfo.Tip = toolTip;
                tInfo.UpdateDisplay();
            }
        }

        internal void EnterTipRect(SynergyTooltipTrigger tooltipTrigger, int pointerId, RectTransform triggerRectT, string toolTip)
        {
            if(string.IsNullOrWhiteSpace(toolTip))
            {
                // A blank tip registers nothing, so no display opens.
                return;
            }

            // Re-enables Update, which switches itself off when _allTriggers is empty.
            enabled = true;

            TriggerInfo tInfo = null;

            if (_activeTriggers.TryGetValue(pointerId, out tInfo))
            {
                if (tooltipTrigger == tInfo.Trigger)
                {
                    // When the same trigger is entered again, its rect and text are refreshed in
                    // place without restarting the delay.
                    tInfo.Rect = triggerRectT;
                    tInfo.Tip = toolTip;
                    tInfo.UpdateDisplay();
                    return;
                }
                else
                {
                    // When a pointer moves onto a different trigger, it is detached from the old
                    // one, and the old display closes if no pointer remains on it.
                    _activeTriggers.Remove(pointerId);
                    tInfo.Pointers.Remove(pointerId);
                    if(tInfo.Pointers.Count == 0)
                    {
                        tInfo.CloseDisplay(_fadeOutSeconds);
                    }
                }
            }

            // Existing info is reused when another pointer is already on this trigger, so
            // TriggerTime keeps the first hover time.
            if (!_allTriggers.TryGetValue(tooltipTrigger, out tInfo))
            {
                tInfo = new TriggerInfo
                {
                    Trigger = tooltipTrigger,
                    TriggerTime = Time.time,
                };
                if(tooltipTrigger.DisableTimeOut)
                {
                    tInfo.TimeOutEnabled = false;
                }

                _allTriggers[tooltipTrigger] = tInfo;
            }

            tInfo.Tip = toolTip;
            tInfo.Rect = triggerRectT;

            _activeTriggers[pointerId] = tInfo;
            
            tInfo.Pointers.Add(pointerId);
        }

        void OnDestroyDisplay(TriggerInfo tInfo)
        {
            // Runs when the display is destroyed after fading out; removing the trigger means a
            // later hover creates a new TriggerInfo with a fresh delay.
            _allTriggers.Remove(tInfo.Trigger);
            foreach(var p in tInfo.Pointers)
            {
                _activeTriggers.Remove(p);
            }
        }

        internal void ExitTipRect(SynergyTooltipTrigger tooltipTrigger, int pointerId)
        {
            TriggerInfo tInfo = null;

            if (_activeTriggers.TryGetValue(pointerId, out tInfo))
            {
                if(tInfo.Trigger == tooltipTrigger)
                {
                    _activeTriggers.Remove(pointerId);
                    if(tInfo.Pointers.Contains(pointerId))
                    {
                        tInfo.Pointers.Remove(pointerId);
                    }

                    if(tInfo.Pointers.Count == 0)
                    {
                        // No display means the delay had not yet passed, so dropping the info
                        // resets the delay for the next hover.
                        if (tInfo.Display != null)
                        {
                            tInfo.CloseDisplay(_fadeOutSeconds);
                        }
                        else
                        {
                            _allTriggers.Remove(tInfo.Trigger);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forgets the trigger and all its pointers at once and fades out any display; Update calls
        /// this on time-out.
        /// </summary>
        internal void DisableTrigger(SynergyTooltipTrigger tooltipTrigger)
        {
            TriggerInfo tInfo = null;
            if(_allTriggers.TryGetValue(tooltipTrigger, out tInfo ))
            {
                _allTriggers.Remove(tooltipTrigger);
                if (tInfo.Display != null)
                {
                    tInfo.Display.Close(_fadeOutSeconds);
                }

                foreach (var p in tInfo.Pointers)
                {
                    _activeTriggers.Remove(p);
                }
                
            }
        }

        void Update()
        {
            if (_allTriggers.Count == 0)
            {
                enabled = false;
                return;
            }

            float time = Time.time;
            // Only triggers under a pointer are visited; a display that is fading out after every
            // pointer left is no longer listed here.
            foreach (var p in _activeTriggers)
            {
                var tInfo = p.Value;
                if (tInfo.Display == null)
                {

                    // For example, a hover at t=5 with the default 1 s delay opens on the first
                    // frame after t=6.
                    if (time > tInfo.TriggerTime + _showAfterSeconds ||
                        tInfo.Trigger.TriggerImmediately)
                    {

                        tInfo.OpenTime = time;
                        tInfo.OpenDisplay(_tooltipPrefab, _fadeInSeconds, _fadeOutSeconds, OnDestroyDisplay, (GameObject g) =>
                        {
                            OnToolTipInitialized?.Invoke(g);
                        });

                    }
                }
                else
                {
                    if (tInfo.TimeOutEnabled)
                    {
                        // For example, a display opened at t=6 with _showMaxTime 1 closes on the
                        // first frame after t=7, even while still hovered.
                        if (time - tInfo.OpenTime > _showMaxTime)
                        {
                            DisableTrigger(tInfo.Trigger);
                            // DisableTrigger has removed entries from _activeTriggers, so
                            // returning stops the foreach before it continues over the changed
                            // dictionary.
                            return;
                        }
                    }
                }

            }
        }
    }
}
