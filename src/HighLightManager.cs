/*
 * Keeps named highlight groups, each a list of game objects plus looping, curve-driven settings
 * for color, radius and two edge equations that a renderer reads every frame. After
 * SetupConnections, add and remove messages name a group and an object; the group is looked up by
 * name, created on demand, and the object is added once or removed. Each group advances its own
 * animation value and blends every setting from its src value to its des value at that point.
 */
using System.Collections.Generic;
using MessageSystem;
using UnityEngine;
using BelvoTo.Utilities;

/// <summary>
/// Animation state lives in animationLerpValue; all four getters read it, so ProcessAnimation has
/// to run first for the values to move.
/// </summary>
[System.Serializable]
public class HighLightEntry
{
    [SerializeField] public string name = "Unnamed";
    [SerializeField] public List<GameObject> objects = new List<GameObject>();
    
    [SerializeField] public Color srcColor = new Color(1f, 1f, 1f);
    [SerializeField] public Color desColor = new Color(1f, 1f, 1f);
    [SerializeField] public AnimationCurve colorCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [SerializeField] public float srcRadius = .5f;
    [SerializeField] public float desRadius = .5f;
    [SerializeField] public AnimationCurve radiusCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [SerializeField] public Vector3 srcOuterEdgeEquation = new Vector3(1f, -1f, -2f);
    [SerializeField] public Vector3 desOuterEdgeEquation = new Vector3(1f, -1f, -2f);
    [SerializeField] public AnimationCurve outerEdgeEquationCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [SerializeField] public Vector3 srcInnerEdgeEquation = new Vector3(-3f, 3.71f, 0.75f);
    [SerializeField] public Vector3 desInnerEdgeEquation = new Vector3(-3f, 3.71f, 0.75f);
    [SerializeField] public AnimationCurve innerEdgeEquationCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    /// <summary>
    /// Seconds per full cycle; zero, or anything within float.Epsilon of it, freezes
    /// animationLerpValue where it is.
    /// </summary>
    [SerializeField] public float loopDuration = 0;
    [SerializeField] public float animationLerpValue = 0f; // ranges between zero to one

    /// <summary>
    /// When null, HighLightRender fills it with a copy of its fallback material the first time the
    /// group is drawn at low quality.
    /// </summary>
    [SerializeField] public Material LowQualityMaterial;

    /// <summary>
    /// Example: loopDuration 2 and a 0.5 s frame add 0.25, so 0.9 becomes 1.15 and Mathf.Repeat
    /// wraps it to 0.15; a negative duration runs the cycle backwards and still stays in [0, 1).
    /// </summary>
    public void ProcessAnimation()
    {
        if (Mathf.Abs(loopDuration) > float.Epsilon) {
            animationLerpValue += Time.deltaTime/loopDuration;
            animationLerpValue = Mathf.Repeat(animationLerpValue, 1);
        }
    }

    /// <summary>
    /// Clamping the curve result keeps a curve that overshoots 0..1 from extrapolating past either
    /// color; with the default linear curve at 0.25 the result is a quarter of the way from
    /// srcColor to desColor. The other getters follow the same rule.
    /// </summary>
    public Color GetColor()
    {
        return Color.Lerp(srcColor, desColor, Mathf.Clamp01(colorCurve.Evaluate(animationLerpValue)));
    }

    public float GetRadius()
    {
        return Mathf.Lerp(srcRadius, desRadius, Mathf.Clamp01(radiusCurve.Evaluate(animationLerpValue)));
    }

    public Vector3 GetOuterEdgeEquation()
    {
        return Vector3.Lerp(srcOuterEdgeEquation, desOuterEdgeEquation, Mathf.Clamp01(outerEdgeEquationCurve.Evaluate(animationLerpValue)));
    }
    public Vector3 GetInnerEdgeEquation()
    {
        return Vector3.Lerp(srcInnerEdgeEquation, desInnerEdgeEquation, Mathf.Clamp01(innerEdgeEquationCurve.Evaluate(animationLerpValue)));
    }
}

public class HighLightManager : MonoSingleton<HighLightManager>
{
    private MessageObserverHandler oHighLightLayerAddObserver = null;
    private MessageObserverHandler oHighLightLayerRemoveObserver = null;
    [SerializeField] private bool _destroyOnSceneTeardown = true;

    public bool DestroyOnSceneTeardown {
        get => _destroyOnSceneTeardown;
        set => _destroyOnSceneTeardown = value;
    }
	
    [SerializeField] public List<HighLightEntry> entryList = new List<HighLightEntry>();
    
    

    /// <summary>
    /// Keeps each handler in a field so TearDownConnections can pass the same instance back with
    /// the state false.
    /// </summary>
    public void SetupConnections()
    {
        oHighLightLayerAddObserver = new MessageObserverHandler(OnAddToHighLightLayer);
        MessageManager.SetSubscribeToMessageState(MessageID.OnAddToHighLightLayer, true, oHighLightLayerAddObserver);
        oHighLightLayerRemoveObserver = new MessageObserverHandler(OnRemoveFromHighLightLayer);
        MessageManager.SetSubscribeToMessageState(MessageID.OnRemoveFromHighLightLayer, true, oHighLightLayerRemoveObserver);
    }

    public void TearDownConnections()
    {
        MessageManager.SetSubscribeToMessageState(MessageID.OnAddToHighLightLayer, false, oHighLightLayerAddObserver);
        oHighLightLayerAddObserver = null;
        MessageManager.SetSubscribeToMessageState(MessageID.OnRemoveFromHighLightLayer, false, oHighLightLayerRemoveObserver);
        oHighLightLayerRemoveObserver = null;
    }

    /// <summary>
    /// Acts only on a HighLightMessage whose layer is non-empty and whose gameobject is really a
    /// GameObject; other payloads are dropped without notice. The layer string is used as the group
    /// name.
    /// </summary>
    public void OnAddToHighLightLayer(MessageID messageID, object contentObject)
    {
        if (contentObject != null) {
            var highlightMessageObj = contentObject as HighLightMessage;
            if (highlightMessageObj != null) {
                if (highlightMessageObj.gameobject != null) {
                    if (!string.IsNullOrEmpty(highlightMessageObj.layer)) {
                        var objectToAdd = highlightMessageObj.gameobject as GameObject;
                        if (objectToAdd != null) {
                            AddToHighLightEntry(objectToAdd, highlightMessageObj.layer);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same checks as the add handler; objectToAdd here is the object being removed.
    /// </summary>
    public void OnRemoveFromHighLightLayer(MessageID messageID, object contentObject)
    {
        if (contentObject != null) {
            var highlightMessageObj = contentObject as HighLightMessage;
            if (highlightMessageObj != null) {
                if (highlightMessageObj.gameobject != null) {
                    if (!string.IsNullOrEmpty(highlightMessageObj.layer)) {
                        var objectToAdd = highlightMessageObj.gameobject as GameObject;
                        if (objectToAdd != null) {
                            RemoveFromHighLightEntry(objectToAdd, highlightMessageObj.layer);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates the group if needed and adds the object once; repeated adds of the same object are
    /// ignored.
    /// </summary>
    public void AddToHighLightEntry(GameObject go, string entryName)
    {
        var hightLightEntry = GetHighLighttEntry(entryName, true);
        if (hightLightEntry != null) {
            if (hightLightEntry.objects != null) {
                if (!hightLightEntry.objects.Contains(go)) {
                    hightLightEntry.objects.Add(go);
                }
            }
        }
    }

    /// <summary>
    /// The lookup creates the group for an unknown name, so this can leave a new empty group in
    /// entryList; an object not in the group changes nothing.
    /// </summary>
    public void RemoveFromHighLightEntry(GameObject go, string entryName)
    {
        var hightLightEntry = GetHighLighttEntry(entryName, true);
        if (hightLightEntry != null) {
            hightLightEntry.objects.Remove(go);
        }
    }

    /// <summary>
    /// Linear search by exact, case-sensitive name, so with duplicate names the first one wins.
    /// With createNewIfNotFound false an unknown name returns null; otherwise a default entry with
    /// that name is appended and returned.
    /// </summary>
    public HighLightEntry GetHighLighttEntry(string entryName, bool createNewIfNotFound = true)
    {
        HighLightEntry singleEntry = null;
        foreach (var e in entryList) {
            if (e.name.Equals(entryName)) {
                singleEntry = e;
                break;
            }
        }

        if (singleEntry == null && createNewIfNotFound) {
            singleEntry = new HighLightEntry();
            singleEntry.name = entryName;
            entryList.Add(singleEntry);
        }

        return singleEntry;
    }
}
