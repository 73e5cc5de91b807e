/*
 * Runs Unity WWW downloads as coroutines on a singleton object. Each loadWWWFile overload starts a
 * coroutine that waits until the WWW is done, then passes it to the caller's callback together
 * with the int cookie or object callback it was given.
 */
using System.Collections;
using UnityEngine;

namespace TorvoLia
{
    public class NetUtil : BelvoTo.Utilities.MonoSingleton<NetUtil>
    {
        public void loadWWWFile(string url, System.Action<WWW, int> whenLoadedCallback, int cookie = 0)
        {
            StartCoroutine(asyncLoadWWWFile(url, whenLoadedCallback, cookie));
        }
        public void loadWWWFile(string url, System.Action<WWW,  System.Action<object>> whenLoadedCallback, System.Action<object> callback )
        {
            StartCoroutine(asyncLoadWWWFile(url, whenLoadedCallback, callback ));
        }

        System.Collections.IEnumerator asyncLoadWWWFile(string url, System.Action<WWW, int> whenLoadedCallback, int cookie = 0)
        {
            WWW www = new WWW(url);
            yield return www;

            whenLoadedCallback.Invoke(www, cookie);
            yield return null;
        }
        System.Collections.IEnumerator asyncLoadWWWFile(string url, System.Action<WWW, System.Action<object>> whenLoadedCallback, System.Action<object> callback)
        {
            WWW www = new WWW(url);
            yield return www;

            whenLoadedCallback.Invoke(www, callback);
            yield return null;
        }
    }
}
