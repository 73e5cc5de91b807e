/*
 * Runs once after the first scene loads. On devices whose model name does not start with "Oculus
 * Quest", it creates a persistent object. That object disables every MonoBehaviour on the
 * root-level MRUKGlobalContext object at Start and turns them back on when the application asks to
 * quit.
 */
using UnityEngine;

public class SuppressOnNonQuest : MonoBehaviour
{
    private GameObject _mrukGlobal;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void SuppressMetaLibraryOnNonQuest()
    {
        if (SystemInfo.deviceModel.StartsWith("Oculus Quest"))
        {
            return;
        }
        
        var go = new GameObject("SuppressOnNonQuest");
        go.AddComponent<SuppressOnNonQuest>();
        DontDestroyOnLoad(go);
    }

    void Start()
    {
        Application.wantsToQuit += OnApplicationWantsToQuit;
        
        // The leading slash limits the search to a root object with this exact name.
        _mrukGlobal = GameObject.Find("/MRUKGlobalContext");
        if (_mrukGlobal != null)
        {
            foreach (var mb in _mrukGlobal.GetComponents<MonoBehaviour>())
            {
                mb.enabled = false;
            }
        }
        
        Debug.Log($"Suppressed MRUKGlobalContext {_mrukGlobal != null}");
    }

    private bool OnApplicationWantsToQuit()
    {
        if (_mrukGlobal != null)
        {
            foreach (var mb in _mrukGlobal.GetComponents<MonoBehaviour>())
            {
                mb.enabled = true;
            }
        }
        
        // Returning true never blocks the quit.
        return true;
    }
}
