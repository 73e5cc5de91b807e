/*
 * Base MonoBehaviour for UI elements that take their look from the stylesheet returned by
 * StylesheetManager. In play mode, Start passes that stylesheet to the virtual ApplyStylesheet,
 * which subclasses override to do the real styling. The static helpers turn palette names, border
 * widths and falloff sizes into stylesheet values. The protected properties find their component
 * lazily in this object and its children and cache it. GetReference decides which component
 * belongs to this element and which belongs to a nested StylableComponent.
 */
using LeTai.Asset.TranslucentImage;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.ProceduralImage;

namespace Common.CVI
{
	public class StylableComponent : MonoBehaviour
	{
		public enum CviColor
		{
			Custom,
			White,
			Gray,
			Blue,
			Silver,
			Black,
			Transparent,
			Red,
			DarkGray,
			LightGray,
			LighterGray,
			CorrectGreen,
			WrongRed,
			SubtleSelect,
			None
		}

		protected enum Layout
		{
			Custom,
			Standard
		}

		/// <summary>
		/// Serialized, so the value set in the Inspector overrides the Standard default.
		/// </summary>
		[SerializeField] protected Layout _layout = Layout.Standard;

		private RectTransform _rectTransform;
		private Selectable _selectable;
		private TMP_Text _tmpText;
		private TMP_InputField _inputField;
		private TMP_Dropdown _dropdown;
		private Toggle _toggle;

		protected virtual void Start()
		{
			if (Application.isPlaying)
			{
				ApplyStylesheet(StylesheetManager.GetStylesheet());
			}
		}

		protected virtual void OnDestroy()
		{
		}

		protected virtual void Update()
		{
		}

		public void ApplyStylesheet()
		{
			ApplyStylesheet(StylesheetManager.GetStylesheet());
		}

		/// <summary>
		/// The translucent image's material is marked dirty before the null check, so a redraw is
		/// requested even when no stylesheet is given.
		/// </summary>
		public virtual void ApplyStylesheet(Stylesheet stylesheet)
		{
			if (TranslucentImage != null)
			{
				TranslucentImage.MaterialDirty = true;
			}

			if (stylesheet == null)
			{
				return;
			}
		}

		/// <summary>
		/// Custom returns customColor, and Transparent is white with zero alpha. None, or any value
		/// without a case, falls to the default and gives white.
		/// </summary>
		public static Color GetCviColor(CviColor cviColor, Color customColor, Stylesheet stylesheet)
		{
			switch (cviColor)
			{
				case CviColor.White: return stylesheet.WhiteColor;
				case CviColor.Black: return stylesheet.BlackColor;
				case CviColor.Silver: return stylesheet.SilverColor;
				case CviColor.LightGray: return stylesheet.LightGrayColor;
				case CviColor.LighterGray: return stylesheet.LighterGrayColor;
				case CviColor.Gray: return stylesheet.GrayColor;
				case CviColor.DarkGray: return stylesheet.DarkGrayColor;
				case CviColor.Blue: return stylesheet.BlueColor;
				case CviColor.Red: return stylesheet.RedColor;
				case CviColor.CorrectGreen: return stylesheet.CorrectGreen;
				case CviColor.WrongRed: return stylesheet.WrongRed;
				case CviColor.SubtleSelect: return stylesheet.SubtleSelect;
				case CviColor.Transparent: return new Color(1f, 1f, 1f, 0f);
				case CviColor.Custom: return customColor;
				default: return Color.white;
			}
		}

		/// <summary>
		/// Reads the current stylesheet on every call. This overload has no Custom case, so Custom
		/// and None both give white here.
		/// </summary>
		public static Color GetCviColor(CviColor cviColor)
		{
			var stylesheet = StylesheetManager.GetStylesheet();

			switch (cviColor)
			{
				case CviColor.White: return stylesheet.WhiteColor;
				case CviColor.Black: return stylesheet.BlackColor;
				case CviColor.Silver: return stylesheet.SilverColor;
				case CviColor.LightGray: return stylesheet.LightGrayColor;
				case CviColor.LighterGray: return stylesheet.LighterGrayColor;
				case CviColor.Gray: return stylesheet.GrayColor;
				case CviColor.DarkGray: return stylesheet.DarkGrayColor;
				case CviColor.Blue: return stylesheet.BlueColor;
				case CviColor.Red: return stylesheet.RedColor;
				case CviColor.CorrectGreen: return stylesheet.CorrectGreen;
				case CviColor.WrongRed: return stylesheet.WrongRed;
				case CviColor.SubtleSelect: return stylesheet.SubtleSelect;
				case CviColor.Transparent: return new Color(1f, 1f, 1f, 0f);
				default: return Color.white;
			}
		}

		public static float GetBorderWidth(TranslucentImage.EBorderWidth borderWidth)
		{
			return GetBorderWidth(StylesheetManager.GetStylesheet(), borderWidth);
		}

		/// <summary>
		/// Thin and Thick have their own widths, and every other value uses the standard width.
		/// </summary>
		public static float GetBorderWidth(Stylesheet stylesheet, TranslucentImage.EBorderWidth borderWidth)
		{
			switch (borderWidth)
			{
				case TranslucentImage.EBorderWidth.Thin: return stylesheet.PanelBorderWidthThin;
				case TranslucentImage.EBorderWidth.Thick: return stylesheet.PanelBorderWidthThick;
				default: return stylesheet.PanelBorderWidthStandard;
			}
		}

		public static float GetFalloffDistance(TranslucentImage.EFallOffDistance falloffDistance)
		{
			return GetFalloffDistance(StylesheetManager.GetStylesheet(), falloffDistance);
		}

		/// <summary>
		/// Only Thin has its own distance. Any other value gives the standard falloff.
		/// </summary>
		public static float GetFalloffDistance(Stylesheet stylesheet, TranslucentImage.EFallOffDistance falloffDistance)
		{
			if (falloffDistance == TranslucentImage.EFallOffDistance.Thin)
			{
				return stylesheet.PanelFalloffDistanceThin;
			}
			else
			{
				return stylesheet.PanelFalloffDistanceStandard;
			}
		}

		/// <summary>
		/// Sets the radius on whichever of the two image types is found. If neither is found,
		/// nothing changes.
		/// </summary>
		protected void ApplyCornerRadius(float cornerRadius)
		{
			if (TranslucentImage != null)
			{
				TranslucentImage.CornerRadius = cornerRadius;
			}

			if (ProceduralImage != null)
			{
				ProceduralImage.CornerRadius = cornerRadius;
			}
		}

		/// <summary>
		/// Also searches inactive objects, and only objects with a RectTransform. The first name
		/// match in the search order wins, starting with this object. Returns null when nothing
		/// matches.
		/// </summary>
		protected GameObject FindChildWithName(string name)
		{
			var components = GetComponentsInChildren<RectTransform>(true);

			for (int i = 0; i < components.Length; i++)
			{
				if (components[i].name == name)
				{
					return components[i].gameObject;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the cached component while Unity still reports it as alive. Otherwise it
		/// searches this object and its active children again.
		/// </summary>
		protected T GetReference<T>(T existingComponent)
		   where T : Component
		{
			if (existingComponent != null)
			{
				return existingComponent;
			}

			var component = GetComponentInChildren<T>();

			if (component == null)
			{
				return null;
			}

			// The nearest StylableComponent at or above the found component owns it. If that owner
			// is another element, the component is only returned when this element sits on the
			// same GameObject. For example, a TMP_Text under a nested styled button goes to the
			// button, and this element gets null.
			var stylableComponent = component.GetComponentInParent<StylableComponent>();
			if (stylableComponent != null && stylableComponent != this)
			{
				var components = stylableComponent.transform.GetComponents<StylableComponent>();
				foreach (var c in components)
				{
					if (c == this)
					{
						return component;
					}
				}

				return null;
			}

			// A null result is stored in the field, so the search runs again on the next access.
			return component;
		}

		protected RectTransform RectTransform
		{
			get
			{
				_rectTransform = GetReference(_rectTransform);
				return _rectTransform;
			}
		}

		protected Selectable Selectable
		{
			get
			{
				_selectable = GetReference(_selectable);
				return _selectable;
			}
		}

		protected TMP_Text Text
		{
			get
			{
				_tmpText = GetReference(_tmpText);
				return _tmpText;
			}
		}

		protected TMP_InputField InputField
		{
			get
			{
				_inputField = GetReference(_inputField);
				return _inputField;
			}
		}

		protected TMP_Dropdown Dropdown
		{
			get
			{
				_dropdown = GetReference(_dropdown);
				return _dropdown;
			}
		}

		protected Toggle Toggle
		{
			get
			{
				_toggle = GetReference(_toggle);
				return _toggle;
			}
		}

		private TranslucentImage _translucentImage;
		protected TranslucentImage TranslucentImage
		{
			get
			{
				_translucentImage = GetReference(_translucentImage);
				return _translucentImage;
			}
			// Assigning null makes the next read search the hierarchy again.
			set => _translucentImage = value;
		}

		private TranslucentImageSource _translucentImageSource;
		protected TranslucentImageSource TranslucentImageSource
		{
			get
			{
				_translucentImageSource = GetReference(_translucentImageSource);
				return _translucentImageSource;
			}
		}

		private ProceduralImage _proceduralImage;
		protected ProceduralImage ProceduralImage
		{
			get
			{
				_proceduralImage = GetReference(_proceduralImage);
				return _proceduralImage;
			}
		}

		private Image _image;
		protected Image Image
		{
			get
			{
				_image = GetReference(_image);
				return _image;
			}
		}

		private RawImage _rawImage;
		protected RawImage RawImage
		{
			get
			{
				_rawImage = GetReference(_rawImage);
				return _rawImage;
			}
		}

		/// <summary>
		/// Subclasses override this to return true. The base returns false.
		/// </summary>
		public virtual bool DrawDefaultInspector => false;
	}
}
