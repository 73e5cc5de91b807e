using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Add to an array to manipulate how a button interactable state gets set based ona synergy permission
/// </summary>

namespace BelvoTo.ContentSystem.PermissionSystem
{
	/// <summary>
	/// Depending on the chosen behaviour, either the Selectable's GameObject is deactivated or only
	/// its interactable flag is cleared.
	/// </summary>
	[RequireComponent(typeof(Selectable))]
	public class PermissionInteractable : BaseSynergyPermissionInteractibleBehaviour<Selectable>
	{
		private enum Behaviour
		{
			DisableGO,
			NonInteractable
		}

		[SerializeField]
		private Behaviour _onInteractableChangeBehaviour = Behaviour.NonInteractable;
		private bool _initialized = false;

		public Selectable GetManagedComponent => ManagedComponent;
				
		public event Action InteractableStateUpdated;

		private void OnEnable()
		{
			//_extraConditions are informed on start, and they might call ReCheckCondition. We need to avoid
			//calling this method two times
			if (!_initialized || (_extraConditions != null && _extraConditions.Length > 0))
			{
				_initialized = true;
				RefreshCondition();
			}
		}

		protected override void OnPermissionGranted()
		{
			switch (_onInteractableChangeBehaviour)
			{
				case Behaviour.DisableGO:
					if (ManagedComponent.gameObject.activeSelf == false)
					{
						ManagedComponent.gameObject.SetActive(true);
					}

					break;
				case Behaviour.NonInteractable:
					// InteractableStateUpdated fires only on a real change, and only in
					// NonInteractable mode. DisableGO never raises it.
					if (ManagedComponent.interactable == false)
					{
						ManagedComponent.interactable = true;
						InteractableStateUpdated?.Invoke();
					}

					break;
				default:
					// Thrown for any value outside the two defined behaviours.
					throw new ArgumentOutOfRangeException();
			}


		}

		protected override void OnPermissionRevoked()
		{
			switch (_onInteractableChangeBehaviour)
			{
				case Behaviour.DisableGO:
					if (ManagedComponent.gameObject.activeSelf)
					{
						ManagedComponent.gameObject.SetActive(false);    
					}
					break;
				case Behaviour.NonInteractable:
					if (ManagedComponent.interactable)
					{
						ManagedComponent.interactable = false;    
						InteractableStateUpdated?.Invoke();
					}
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
