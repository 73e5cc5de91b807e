/*
 * Refreshes an IoT dashboard cell and its tooltip text once per second while enabled, and toggles
 * the cell's tooltip panel. OnEnable starts the polling coroutine and hooks the More Info button
 * and the tooltip's hidden event, and OnDisable stops polling and unhooks both. Pressing More Info
 * opens the panel and makes the button ignore raycasts. When the tooltip reports hidden, the panel
 * closes and the button becomes clickable again.
 */
using System.Collections;
using UnityEngine;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.ContentSystem.UI;

namespace BelvoTo.Synergy.Shared
{
    public class IotCellDataPropagater : MonoBehaviour
    {
        [SerializeField] public IotDashboardCell IotDashboardCell;
        [SerializeField] public SynergyTooltipTrigger TooltipTrigger;

        private IotDashboardViewer _iotDashboardViewer;
        private IEnumerator _pollCoroutine;
        
        public void OnEnable()
        {
            _iotDashboardViewer = GetComponentInParent<IotDashboardViewer>();

            // Stopping any earlier coroutine first ensures only one poll loop runs, even if
            // OnEnable is entered again without a disable in between.
            CleanupUpdater();
            _pollCoroutine = UpdateValuesCoroutine();
            StartCoroutine(_pollCoroutine);

            IotDashboardCell.MoreInfoButton.onClick.AddListener(OnMoreInfoButtonClicked);
            TooltipTrigger.OnTooltipHidden += OnTooltipHidden;
            // Every enable starts with the panel closed and the button clickable.
            DeactivateTooltipPanel();
        }
        public void OnDisable()
        {
            CleanupUpdater();

            IotDashboardCell.MoreInfoButton.onClick.RemoveListener(OnMoreInfoButtonClicked);
            TooltipTrigger.OnTooltipHidden -= OnTooltipHidden;
            DeactivateTooltipPanel();
        }

        private void Destroy()
        {
            CleanupUpdater();
        }

        private void OnMoreInfoButtonClicked()
        {
            ActivateTooltipPanel();
        }
        private void OnTooltipHidden()
        {
            DeactivateTooltipPanel();
        }

        /// <summary>
        /// The cell recomputes its values before its tooltip text is read. The trigger then
        /// redisplays that text only while a pointer is over it.
        /// </summary>
        public void UpdateValues()
        {
            IotDashboardCell.UpdateValues();
            TooltipTrigger.SetTooltip(IotDashboardCell.GetTooltipText());
        }

        private void CleanupUpdater()
        {
            if (_pollCoroutine != null)
            {
                StopCoroutine(_pollCoroutine);
                _pollCoroutine = null;
            }
        }

        private IEnumerator UpdateValuesCoroutine()
        {
            while (true)
            {
                // The wait comes first, so the first refresh happens one second after enabling
                // rather than immediately.
                yield return new WaitForSeconds(1);
                UpdateValues();
            }
        }

        private void ActivateTooltipPanel()
        {
            IotDashboardCell.TooltipPanel.SetActive(true);
            IotDashboardCell.MoreInfoButtonImage.raycastTarget = false;
        }

        private void DeactivateTooltipPanel()
        {
            IotDashboardCell.TooltipPanel.SetActive(false);
            IotDashboardCell.MoreInfoButtonImage.raycastTarget = true;
        }
    }
}
