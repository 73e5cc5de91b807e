/*
 * Tracks whether one required permission is currently satisfied and caches the answer in
 * _permissionEnabled. Initialize fills the cache and subscribes to PermissionManager's global
 * change event. After that, global changes, SetUserPermission and the OverrideBlockPermission
 * setter each recompute through HasPermission. PermissionStateChanged is raised only when the
 * cached value flips.
 */
using System;
using Synergy;
using UnityEngine;
using BelvoTo.UnityEnumFlags;

/// <summary>
/// Contains the information a handler of SynergyPermission, like SynergyPermissionBehaviour, needs to calculate
/// </summary>
namespace BelvoTo.ContentSystem.PermissionSystem
{
	[Serializable]
	public class SynergyPermission
	{
		[EnumFlags]
		public UserPermission UserPermission = UserPermission.Any;
		[SerializeField] private bool _overrideBlockPermission;

		private bool _permissionEnabled;
		public bool OverrideBlockPermission
		{
			get => _overrideBlockPermission;
			set
			{
				if (_overrideBlockPermission == value)
					return;
				_overrideBlockPermission = value;
				
				bool enabled = PermissionManager.HasPermission(this);
				if (_permissionEnabled == enabled) //Recomputed from PermissionManager, which also checks the required role
					return;
				// Here the cache is recomputed from PermissionManager, the same way a
				// global change recomputes it.
				_permissionEnabled = enabled;
				_permissionStateChanged?.Invoke(_permissionEnabled);
			}
		}
		
		public bool PermissionEnabled => _permissionEnabled;

		private event Action<bool> _permissionStateChanged;

		public event Action<bool> PermissionStateChanged
		{
			add
			{
				// New handlers get a fresh HasPermission result rather than the cached value, so
				// they receive a correct state even before Initialize.
				value.Invoke(PermissionManager.HasPermission(this));
				_permissionStateChanged += value; 
			}
			remove => _permissionStateChanged -= value;
		}

		public void Initialize()
		{
			_permissionEnabled = PermissionManager.HasPermission(this);
			// Subscribing also runs OnPermissionsChanged once, which finds no change because the
			// cache was just filled.
			PermissionManager.PermissionsChangedNoParams += OnPermissionsChanged;
		}
		
		public void SetUserPermission(UserPermission userPermission)
		{
			if(userPermission == UserPermission)
				return;
			UserPermission = userPermission;
			OnPermissionsChanged();
		}

		public void Teardown()
		{
			PermissionManager.PermissionsChangedNoParams -= OnPermissionsChanged;
		}

		~SynergyPermission()
		{
			Teardown();
		}

		void OnPermissionsChanged()
		{
			bool permissionHasChanged = _permissionEnabled != PermissionManager.HasPermission(this);
			if (permissionHasChanged)
			{
				_permissionEnabled = PermissionManager.HasPermission(this);
				_permissionStateChanged?.Invoke(_permissionEnabled);
			}
		}
	}
}
