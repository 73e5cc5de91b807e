/*
 * Both methods look the reception scene up by its build index, so a copy that is already loaded is
 * not added again and an absent one is not unloaded.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using BelvoTo.Utilities;

namespace Synergy.Common.Setup
{
    /// <summary>
    /// Loads and unloads the reception scene beside the main scene; each call completes once the
    /// scene is in or out.
    /// </summary>
    public class CommonSceneManager : MonoSingleton<CommonSceneManager>
    {
        [SerializeField] private int _receptionSceneBuildIndex = 3;

        public async Task LoadReceptionScene()
        {
            // GetSceneByBuildIndex gives an invalid scene unless one with that index is loaded, so
            // repeated calls load it once.
            if (SceneManager.GetSceneByBuildIndex(_receptionSceneBuildIndex).IsValid())
            {
                return;
            }
            // Additive mode keeps the scenes already open; Single mode would close the main scene.
            AsyncOperation load = SceneManager.LoadSceneAsync(_receptionSceneBuildIndex, LoadSceneMode.Additive);
            await TaskUtil.WaitForCondition(() => load.isDone);
        }

        public async Task UnloadReceptionScene()
        {
            Scene reception = SceneManager.GetSceneByBuildIndex(_receptionSceneBuildIndex);
            // With no reception scene loaded, the method returns at once and does nothing.
            if (!reception.IsValid())
            {
                return;
            }
            AsyncOperation unload = SceneManager.UnloadSceneAsync(reception);
            await TaskUtil.WaitForCondition(() => unload.isDone);
        }
    }
}
