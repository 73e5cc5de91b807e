/*
 * Keeps several wrist menus in step on one active group. Each menu registers in a static list and
 * collects the groups among the direct children of _groupsContainer. Group switches are sent to
 * every menu by name, and the last name is kept statically so a menu that starts later adopts it.
 * Show and Hide toggle the menu object and raise OnActiveStateChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.GenericWristMenu
{
	public class WristMenu : MonoBehaviour
	{
		[Header("Main References")]
		[SerializeField]
		private bool _hideRootButtonsWhenNonInteractible = false;
		[SerializeField]
		private WristMenuGroup _defaultGroup = null;
		[SerializeField]
		private Transform _groupsContainer = null;

		//Runtime Variables
		private List<WristMenuGroup> _groups = new List<WristMenuGroup>();
		private Canvas _canvas;
		private static List<WristMenu> _allWristMenus = new List<WristMenu>();

		public WristMenuGroup DefaultGroup => _defaultGroup;
		public WristMenuGroup activeGroup { get; private set; }

		public Canvas canvas
		{
			get
			{
				if(_canvas == null)
				{
					_canvas = GetComponent<Canvas>();
				}
				return _canvas;
			}
		}
		
		public event Action<bool> OnActiveStateChanged;
		public event Action<WristMenuGroup> OnGroupChanged;
		public bool IsActive { get; private set; }

		/// <summary>
		/// Returns true if any tracked WristMenu is active
		/// </summary>
		/// <returns></returns>
		public static bool AnyMenuActive()
		{
			foreach(var menu in _allWristMenus)
			{
				if(menu.IsActive)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Compares by reference, so a group with the same name in another menu does not count.
		/// </summary>
		public bool IsDefaultGroupActive() => (activeGroup == _defaultGroup);

		protected virtual void Awake()
		{
			_allWristMenus.Add(this);

			_canvas = GetComponent<Canvas>();

			for(int i = 0; i < _groupsContainer.childCount; i++)
			{
				var child = _groupsContainer.GetChild(i);
				var groupObj = child.GetComponent<WristMenuGroup>();
				if(groupObj != null)
				{
					_groups.Add(groupObj);
				}
			}
		}

		protected virtual void OnDestroy()
		{
			_allWristMenus.Remove(this);
		}

		/// <summary>
		/// Destroyed menus compare equal to null under Unity's rules and are skipped.
		/// </summary>
		protected static void AllWristMenusDo(Action<WristMenu> actionPerMenu)
		{
			if(actionPerMenu == null)
			{
				return;
			}

			foreach(var menu in _allWristMenus)
			{
				if (menu != null)
				{
					actionPerMenu(menu);
				}
			}
		}

		//Setting Active Group through static calls
		static private string _activeGroupName = null;

		void Start()
		{
			// Only non-default groups are hidden. The default's visibility is left as set up in
			// the scene until a group is chosen below.
			foreach(var m in _groups)
			{
				if(m != _defaultGroup)
				{
					m.Hide();
				}
			}

			if(_activeGroupName == null)
			{
				SetDefaultGroupActive();
			}
			else
			{
				DoSetActiveGroup(_activeGroupName);
			}
		}
		public void SetRootButtonsInteractable(bool interactable)
		{
			foreach (var m in _groups)
			{
				m.SetRootButtonsInteractable(interactable);
			}
		}
		public static void SetDefaultGroupActive()
		{
			AllWristMenusDo((menu) =>
			{
				menu.DoSetDefaultGroup();
			});
		}

		private void DoSetDefaultGroup()
		{
			if (_defaultGroup != null)
			{
				DoSetActiveGroup(_defaultGroup.name);
			}
		}

		public void SetActiveGroup(WristMenuGroup wristMenuCategory)
		{
			if(wristMenuCategory == null)
			{
				return;
			}

			string groupName = wristMenuCategory.name;

			// Reselecting the active name does nothing, and the event is not raised again.
			if(_activeGroupName != null && groupName == _activeGroupName)
			{
				return;
			}

			AllWristMenusDo((menu) =>
			{
				menu.DoSetActiveGroup(groupName);
			});

			// Only this menu raises OnGroupChanged, even though every menu switched.
			OnGroupChanged?.Invoke(wristMenuCategory);
		}

		public void DoSetActiveGroup(string groupName)
		{
			// The lookup is by GameObject name. If there is no match, this menu keeps its current
			// group, but the static name is still set by the caller's other menus.
			var group = _groups.Find(x => x.name == groupName);
			if(group == null)
			{
				return;
			}

			if(activeGroup != null)
			{
				activeGroup.Hide();
			}

			activeGroup = group;
			_activeGroupName = groupName;
			activeGroup.Show();
		}
		
		public void Show()
		{
			SetActiveState(true);
		}

		public void Hide()
		{
			// Unlike SetActiveState(false), this leaves the active group alone and always raises
			// the event.
			IsActive = false;
			gameObject.SetActive(false);
			OnActiveStateChanged?.Invoke(IsActive);
		}

		private void SetActiveState(bool active)
		{
			var wasActive = gameObject.activeSelf;
			gameObject.SetActive(active);
			if(activeGroup != null)
			{
				if(active)
				{
					activeGroup.Show();
				}
				else
				{
					activeGroup.Hide();
				}
			}

			// The event is raised if either the flag or the object's own state differed. For
			// example, an object that is inactive while IsActive is true still raises it on Show.
			if(IsActive != active || wasActive != active)
			{
				IsActive = active;
				OnActiveStateChanged?.Invoke(IsActive);
			}
		}
	}
}
