// Stand-in for Unity's asset bundles and audio settings (UnityEngine): Unity's bundle format cannot be read
// here, so loading a bundle finishes in the next frame with no bundle (as Unity does for a file it cannot
// read); the audio configuration never changes.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle => null;
    }

    public partial class AssetBundle : Object
    {
        public bool isStreamedSceneAssetBundle => false;
        public string[] GetAllScenePaths() => new string[0];
        public void Unload(bool unloadAllLoadedObjects) { }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            Engine.Post(() =>
            {
                Debug.LogError("Unable to read asset bundle " + path + ": the stand-in reads no Unity bundles.");
                request.Complete();
            });
            return request;
        }
    }

    public sealed partial class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
    }
}
