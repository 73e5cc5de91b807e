// Stand-in for Vuplex 3D WebView (Vuplex.WebView): a web view that loads nothing. LoadUrl sets the URL and keeps
// the history (back, forward); on the next frame it raises LoadProgressChanged (Started), UrlChanged, TitleChanged
// (a page without a title shows its URL) and LoadProgressChanged (Finished). Its texture is blank, of the view's
// size. A prefab creates and initializes its web view on its first frame (Start).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.StandIn;

namespace Vuplex.WebView
{
    public enum DragMode { DragToScroll, DragWithinPage, Disabled }
    public enum ProgressChangeType { Started, Finished }
    public enum FocusedInputFieldType { None, Text, IFrame }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value) => Value = value;
        public readonly T Value;
    }

    public class UrlChangedEventArgs : EventArgs
    {
        public UrlChangedEventArgs(string url) => Url = url;
        public readonly string Url;
    }

    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(ProgressChangeType type, float progress) => (Type, Progress) = (type, progress);
        public readonly ProgressChangeType Type;
        public readonly float Progress;
    }

    public class FocusedInputFieldChangedEventArgs : EventArgs
    {
        public FocusedInputFieldChangedEventArgs(FocusedInputFieldType type) => Type = type;
        public readonly FocusedInputFieldType Type;
    }

    public interface IWebView
    {
        bool IsInitialized { get; }
        string Url { get; }
        string Title { get; }
        Texture2D Texture { get; }
        event EventHandler<UrlChangedEventArgs> UrlChanged;
        event EventHandler LoadFailed;
        event EventHandler<EventArgs<string>> TitleChanged;
        event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        event EventHandler<FocusedInputFieldChangedEventArgs> FocusedInputFieldChanged;
        Task Init(int width, int height);
        void LoadUrl(string url);
        void LoadHtml(string html);
        void Reload();
        void GoBack();
        void GoForward();
        Task<bool> CanGoBack();
        Task<bool> CanGoForward();
        void Scroll(Vector2 scrollDelta);
        void SendKey(string key);
        Task<byte[]> GetRawTextureData();
    }

    sealed class BlankWebView : IWebView
    {
        readonly List<string> _history = new List<string>();
        int _index = -1;

        public bool IsInitialized { get; private set; }
        public string Url { get; private set; } = "about:blank";
        public string Title { get; private set; } = "";
        public Texture2D Texture { get; private set; }
        public event EventHandler<UrlChangedEventArgs> UrlChanged;
        /// <summary>
        /// This stub never raises LoadFailed and drops its handlers, unlike Vuplex, which raises it
        /// when a page fails to load.
        /// </summary>
        public event EventHandler LoadFailed { add { } remove { } }
        public event EventHandler<EventArgs<string>> TitleChanged;
        public event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        /// <summary>
        /// Handlers are dropped and the event never fires, unlike Vuplex, which raises it when
        /// focus moves into or out of an input field on the page.
        /// </summary>
        public event EventHandler<FocusedInputFieldChangedEventArgs> FocusedInputFieldChanged { add { } remove { } }

        public Task Init(int width, int height)
        {
            Texture = new Texture2D(Math.Max(width, 1), Math.Max(height, 1), TextureFormat.BGRA32, false);
            IsInitialized = true;
            var done = new TaskCompletionSource<bool>();
            Engine.Post(() => done.SetResult(true));
            return done.Task;
        }

        public void LoadUrl(string url)
        {
            _history.RemoveRange(_index + 1, _history.Count - _index - 1);
            _history.Add(url);
            Show(++_index);
        }

        public void LoadHtml(string html)
        {
            Url = "about:blank";
            Loaded(false);
        }

        public void Reload() => Loaded(false);
        public void GoBack() { if (_index > 0) Show(--_index); }
        public void GoForward() { if (_index < _history.Count - 1) Show(++_index); }
        public Task<bool> CanGoBack() => Task.FromResult(_index > 0);
        public Task<bool> CanGoForward() => Task.FromResult(_index < _history.Count - 1);
        /// <summary>
        /// Scroll and SendKey ignore their arguments here, unlike Vuplex, where they scroll the
        /// page and send the key to it.
        /// </summary>
        public void Scroll(Vector2 scrollDelta) { }
        public void SendKey(string key) { }
        /// <summary>
        /// Returns zeroed bytes, four per texture pixel (none before Init), unlike Vuplex, which
        /// returns the pixels the page rendered.
        /// </summary>
        public Task<byte[]> GetRawTextureData() => Task.FromResult(new byte[Texture == null ? 0 : Texture.width * Texture.height * 4]);

        void Show(int index)
        {
            Url = _history[index];
            Loaded(true);
        }

        void Loaded(bool navigated)
        {
            var url = Url;
            Engine.Post(() =>
            {
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Started, 0));
                if (navigated)
                {
                    UrlChanged?.Invoke(this, new UrlChangedEventArgs(url));
                    Title = url;
                    TitleChanged?.Invoke(this, new EventArgs<string>(url));
                }
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Finished, 1));
            });
        }
    }

    public static class Web
    {
        public static IWebView CreateWebView() => new BlankWebView();
        /// <summary>
        /// Ignores its argument, unlike Vuplex, where it allows or blocks web pages' use of the
        /// camera and microphone.
        /// </summary>
        public static void SetCameraAndMicrophoneEnabled(bool enabled) { }
    }

    /// <summary>Holds a web view sized to its RectTransform (in pixels); WebView is null until Start has made it.</summary>
    public abstract class BaseWebViewPrefab : MonoBehaviour
    {
        readonly TaskCompletionSource<bool> _initialized = new TaskCompletionSource<bool>();

        [field: NonSerialized] public IWebView WebView { get; private set; }
        public bool ScrollingEnabled { get; set; } = true;
        public DragMode DragMode { get; set; }
        public bool NativeOnScreenKeyboardEnabled { get; set; } = true;

        public Task WaitUntilInitialized() => _initialized.Task;

        public void Destroy() => Destroy(gameObject);

        void Start()
        {
            var size = transform is RectTransform r ? r.rect.size : Vector2.one;
            var view = Web.CreateWebView();
            view.Init(Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y));
            WebView = view;
            _initialized.TrySetResult(true);
        }
    }

    public class CanvasWebViewPrefab : BaseWebViewPrefab
    {
        /// <summary>A new prefab filling its parent, as the product's prefab is laid out.</summary>
        public static CanvasWebViewPrefab Instantiate()
        {
            var g = new GameObject("CanvasWebViewPrefab", typeof(RectTransform));
            var rect = (RectTransform)g.transform;
            (rect.anchorMin, rect.anchorMax, rect.sizeDelta) = (Vector2.zero, Vector2.one, Vector2.zero);
            return g.AddComponent<CanvasWebViewPrefab>();
        }
    }
}
