/*
 * Shows or hides a controller model by switching every Renderer and Canvas under the assigned
 * model transform, then passes the same visibility to the base class.
 */
using System;
using UnityEngine;

namespace BelvoTo.XRCore
{
    public class GenericControllerModel : BaseControllerModel
    {
        [SerializeField] 
        [Tooltip("Transform of GameObject that contains the graphical controller model.")]
        protected Transform _controllerModel;

        public override void SetRendererVisibility(bool visible)
        {
            if (_controllerModel == null)
            {
                Debug.LogException(new Exception("Unable to set renderer visibility of controller. Controller model is null"));
                return;
            }
            
            // Passing true also collects components on inactive children, so they take the state
            // they will show once activated.
            var renderers = _controllerModel.GetComponentsInChildren<Renderer>(true);
            var canvases = _controllerModel.GetComponentsInChildren<Canvas>(true);
    
            foreach (var renderer in renderers)
            {
                renderer.enabled = visible;
            }
            
            foreach(var canvas in canvases)
            {
                canvas.enabled = visible;
            }

            Debug.Log($"[DEVICEMODEL] Set Oculus Models to {visible}");

            base.SetRendererVisibility(visible);
        }
    }
}
