/*
 * Keeps the list of scan containers for all captures and hands out sequential ids starting at
 * zero. Init must run before the first CreateScanInformationContainer, because it allocates the
 * list and resets the counter. The fields are static, so every instance shares them.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.Utilities;

namespace Modules.TextureScanSystem
{
    public class ScanInformationManager : MonoSingleton<ScanInformationManager>
    {
        private static int _index;
        private static List<ScanInformationContainer> _scanInformationContainers;

        public void Init()
        {
            _index = 0;
            _scanInformationContainers = new List<ScanInformationContainer>();
        }

        public void CreateScanInformationContainer(Vector3 cameraPosition, Quaternion cameraRotation, Matrix4x4 viewMatrix,
            Matrix4x4 projectionMatrix, out ScanInformationContainer scanInformationContainer)
        {
            Debug.Log("Creating ScanInfoContainer...");
            var container = new ScanInformationContainer(cameraPosition, cameraRotation, viewMatrix, projectionMatrix,
                _index);

            // The stored entry and the out value are struct copies that share one mesh list, so
            // meshes added to either appear in both.
            _scanInformationContainers.Add(container);

            scanInformationContainer = container;

            _index++;
            Debug.Log($"Finished Creating ScanInformation Container. Current count == {_index}");
        }

        public List<ScanInformationContainer> GetScanInformationContainers()
        {
            return _scanInformationContainers;
        }

        public ScanInformationContainer GetScanInformationContainerWithId(int id)
        {
            // Returns the first container with a matching id, or Empty, whose id is int.MaxValue,
            // when none matches.
            foreach (var scanInformationContainer in _scanInformationContainers.Where(scanInformationContainer =>
                scanInformationContainer.GetContainerId() == id))
            {
                return scanInformationContainer;
            }

            return ScanInformationContainer.Empty();
        }

        public int GetScanInformationContainerCount()
        {
            // Counts the containers created since the last Init, which equals the list's length as
            // long as nothing removes entries from it.
            return _index;
        }
    }
}
