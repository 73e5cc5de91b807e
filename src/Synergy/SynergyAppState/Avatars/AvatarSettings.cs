/*
 * Holds a user's avatar choices (one model id per component slot, skin and hair colors as RGBA
 * float arrays, custom avatar entries and a legacy bookmark list) and converts them to and from
 * JSON bytes through JsonHelper. Component edits through ChooseComponent raise OnSettingsChanged,
 * and color edits raise OnColorsChanged. ValidateAgainstBackendList repairs ids against a backend
 * file list without raising any event. Only JsonProperty members reach the JSON, so the events and
 * the instance counter stay out of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using Synergy.SynergyAppState.Browser;

namespace Synergy.SynergyAppState.Avatars {

	/// <summary>
	/// Entry type of CustomAvatars; holds a single URL string.
	/// </summary>
	[Serializable]
	public class RPMAvatarInfo {
		public string OriginalURL;
	}

	[JsonObject(MemberSerialization.OptIn)]
	[Serializable]
	public class AvatarSettings {
		/// <summary>
		/// Each instance takes the static counter's current value before it increments: the first
		/// instance gets 0, the next 1. It only tells instances apart in ChooseComponent's log
		/// line.
		/// </summary>
		[NonSerialized] public int _localCounter = _identityCounterProp;
		static int _identityCounter;
		static int _identityCounterProp => _identityCounter++;

		[SerializeField]
		[JsonProperty]
		int _avatarSettingsVersion;

		/// <summary>
		/// Handlers are stored in the private _onSettingsChanged field, which is marked
		/// NonSerialized so subscribers are never saved; it fires from ChooseComponent and
		/// TriggerChangeCallback.
		/// </summary>
		public event Action<AvatarSettings> OnSettingsChanged {
			add {
				_onSettingsChanged += value;
			}
			remove {
				_onSettingsChanged -= value;
			}
		}

		[SerializeField]
		[JsonProperty]
		Gender _gender;

		/// <summary>
		/// Colors are kept as four floats in r, g, b, a order; the constructor replaces these
		/// all-ones initial values.
		/// </summary>
		[SerializeField]
		[JsonProperty]
		float[] _skinTone = { 1f, 1f, 1f, 1f };
		[SerializeField]
		[JsonProperty] [Obsolete] float[] _clothingColor = { 1f, 1f, 1f, 1f };
		[SerializeField]
		[JsonProperty]
		float[] _hairColor = { 1f, 1f, 1f, 1f };

		[SerializeField]
		[JsonProperty]
		public string FaceModelId;

		[SerializeField]
		[JsonProperty]
		public string HairModelId;

		[SerializeField]
		[JsonProperty]
		public string ShirtModelId;

		[SerializeField]
		[JsonProperty]
		public string EyeModelId;

		[SerializeField]
		[JsonProperty]
		public string GlassesModelId;

		[SerializeField]
		[JsonProperty]
		public string HatModelId;

		[SerializeField]
		[JsonProperty]
		public string BeardModelId;

		[SerializeField]
		[JsonProperty]
		public string StubbleModelId;

		/// <summary>
		/// UserCustomData(AvatarSettings) takes this list over by reference; JsonIgnore leaves only
		/// _bookmarks in the JSON.
		/// </summary>
		[JsonIgnore]
		[Obsolete("Old bookmarks location. Still migrated from here if found in old versions of userdata")]
		public List<Bookmark> Bookmarks => _bookmarks;
		[Obsolete("Old bookmarks location. Still migrated from here if found in old versions of userdata")]
		[SerializeField]
		[JsonProperty]
		List<Bookmark> _bookmarks = new List<Bookmark>();

		[SerializeField]
		[JsonProperty]
		public List<RPMAvatarInfo> CustomAvatars = new List<RPMAvatarInfo>();

		/// <summary>
		/// Starts at -1, which matches no index of CustomAvatars; ChosenStandardAvatar starts the
		/// same way.
		/// </summary>
		[SerializeField]
		[JsonProperty]
		public int ChosenCustomAvatar = -1;

		[SerializeField]
		[JsonProperty]
		public int ChosenStandardAvatar = -1;

		[field: NonSerialized] public event Action<AvatarSettings> OnColorsChanged;

		[Obsolete]
		[SerializeField]
		[JsonProperty]
		int _hairType;


		/// <summary>
		/// Field initializers run first, so these values win: version 1 and the default skin,
		/// clothing and hair colors.
		/// </summary>
		public AvatarSettings() {
			_avatarSettingsVersion = 1;
			_skinTone = new float[] { 0.7411765f, 0.6431373f, 0.5411765f, 1f };
			_clothingColor = new float[] { 0.4392157f, 0.5568628f, 0.6509804f, 1f };
			_hairColor = new float[] { 0.5411765f, 0.4235294f, 0.3294118f, 1f };
		}

		[JsonIgnore] public Gender Gender {
			get => _gender;
			private set => _gender = value;
		}

		/// <summary>
		/// Each read builds a Color from the stored array; each write stores a fresh array and
		/// raises OnColorsChanged. HairColor works the same way.
		/// </summary>
		[JsonIgnore] public Color SkinTone {
			get => FloatArrayToColor(_skinTone);
			set {
				_skinTone = ColorToFloatArray(value);
				OnColorsChanged?.Invoke(this);
			}
		}

		[JsonIgnore] public Color HairColor {
			get => FloatArrayToColor(_hairColor);
			set {
				_hairColor = ColorToFloatArray(value);
				OnColorsChanged?.Invoke(this);
			}
		}

		public static byte[] SerializeToByteArray(AvatarSettings avatarSettings) {
			if (avatarSettings == null) {
				return null;
			}
			return JsonHelper.ToJsonBytes(avatarSettings);
		}

		public static AvatarSettings Deserialize(byte[] bytes) {
			return JsonHelper.FromJsonBytes<AvatarSettings>(bytes);
		}

		public static float[] ColorToFloatArray(Color c) => new float[] { c.r, c.g, c.b, c.a };

		/// <summary>
		/// Any array not exactly four long gives Color.black; for example, {0.5f, 0.5f, 0.5f} lacks
		/// alpha and yields black, not grey.
		/// </summary>
		public static Color FloatArrayToColor(float[] floatArray) {
			if (floatArray.Length == 4) {
				return new Color(floatArray[0], floatArray[1], floatArray[2], floatArray[3]);
			} else {
				return Color.black;
			}
		}

		public override string ToString() {
			return "Avatar: " + SkinTone + ",  " + HairColor;
		}

		/// <summary>
		/// With allowEmpty, a null id becomes "" first, so a cleared slot holds "" instead of null.
		/// HairColor and unlisted settings return before the log and the event, so only the eight
		/// model slots notify.
		/// </summary>
		public void ChooseComponent(string id, AvatarSetting setting, bool allowEmpty) {
			if (allowEmpty & id == null) id = "";

			switch (setting) {
				case AvatarSetting.Face: SetOrClear(ref FaceModelId, id, allowEmpty); break;
				case AvatarSetting.HairType: SetOrClear(ref HairModelId, id, allowEmpty); break;
				case AvatarSetting.Eyes: SetOrClear(ref EyeModelId, id, allowEmpty); break;
				case AvatarSetting.Shirt: SetOrClear(ref ShirtModelId, id, allowEmpty); break;
				case AvatarSetting.Glasses: SetOrClear(ref GlassesModelId, id, allowEmpty); break;
				case AvatarSetting.Hat: SetOrClear(ref HatModelId, id, allowEmpty); break;
				case AvatarSetting.Beard: SetOrClear(ref BeardModelId, id, allowEmpty); break;
				case AvatarSetting.Stubble: SetOrClear(ref StubbleModelId, id, allowEmpty); break;
				case AvatarSetting.HairColor: return;
				default: return;
			}
			Debug.Log("Setting " + setting + " OnSettingsChanged " + _localCounter);
			_onSettingsChanged?.Invoke(this);
		}

		/// <summary>
		/// With allowEmpty, choosing the id already set toggles the slot off: HatModelId "h1"
		/// chosen again with "h1" becomes "", and a third choice restores "h1". Without allowEmpty,
		/// the id is assigned as given, null included.
		/// </summary>
		void SetOrClear(ref string modelId, string id, bool allowEmpty) {



			if (modelId == id & allowEmpty) {
				modelId = "";
				return;
			}

			modelId = id;
		}

		/// <summary>
		/// ClothingColor is accepted but changes nothing and raises no event.
		/// </summary>
		public void SetColor(Color color, AvatarSetting setting) {
			switch (setting) {
				case AvatarSetting.SkinTone:
					SkinTone = color;
					OnColorsChanged?.Invoke(this);
					break;
				case AvatarSetting.ClothingColor:
					break;
				case AvatarSetting.HairColor:
					HairColor = color;
					OnColorsChanged?.Invoke(this);
					break;
			}
		}

		/// <summary>
		/// ClothingColor and every non-color setting give transparent black (0,0,0,0).
		/// </summary>
		public Color GetColor(AvatarSetting setting) {
			switch (setting) {
				case AvatarSetting.SkinTone:
					return SkinTone;
				case AvatarSetting.ClothingColor:
					return new Color(0, 0, 0, 0);
				case AvatarSetting.HairColor:
					return HairColor;
				default:
					return new Color(0, 0, 0, 0);
			}
		}

		/// <summary>
		/// Collects ids in a fixed order (face, hair, stubble, beard, eyes, shirt, glasses, hat)
		/// and skips null or empty slots, so the list holds zero to eight entries.
		/// </summary>
		public List<string> GetObjectIds() {
			var modelIds = new List<string>();
			AddToIds(modelIds, FaceModelId);
			AddToIds(modelIds, HairModelId);
			AddToIds(modelIds, StubbleModelId);
			AddToIds(modelIds, BeardModelId);
			AddToIds(modelIds, EyeModelId);
			AddToIds(modelIds, ShirtModelId);
			AddToIds(modelIds, GlassesModelId);
			AddToIds(modelIds, HatModelId);
			return modelIds;
		}

		void AddToIds(List<string> ids, string modelId) {
			if (!string.IsNullOrEmpty(modelId)) {
				ids.Add(modelId);
			}
		}

		/// <summary>
		/// A null list does nothing. When ids repeat, a later entry replaces an earlier one in the
		/// lookup. Face, Eyes, Shirt and HairType fall back to the list's first entry. Beard falls
		/// back only when it holds an unknown id. Stubble, Glasses and Hat get no list passed on,
		/// so an unknown id is cleared to null.
		/// </summary>
		public void ValidateAgainstBackendList(IEnumerable<BackendFileInfo> list, AvatarSetting setting,
			bool allowEmptySelection) {
			if (list == null) return;
			var idToInfo = new Dictionary<string, BackendFileInfo>();
			foreach (var info in list) {
				if (info == null) continue;
				idToInfo[info.id] = info;
			}

			switch (setting) {
				case AvatarSetting.Face:
					ValidateModelReference(ref FaceModelId, idToInfo, allowEmptySelection, true, list);
					break;
				case AvatarSetting.Eyes:
					ValidateModelReference(ref EyeModelId, idToInfo, allowEmptySelection, true, list);
					break;
				case AvatarSetting.Stubble:
					ValidateModelReference(ref StubbleModelId, idToInfo, allowEmptySelection, false, null);
					break;
				case AvatarSetting.Beard:
					ValidateModelReference(ref BeardModelId, idToInfo, allowEmptySelection, false, list);
					break;
				case AvatarSetting.Shirt:
					ValidateModelReference(ref ShirtModelId, idToInfo, allowEmptySelection, true, list);
					break;
				case AvatarSetting.Glasses:
					ValidateModelReference(ref GlassesModelId, idToInfo, allowEmptySelection, false, null);
					break;
				case AvatarSetting.Hat:
					ValidateModelReference(ref HatModelId, idToInfo, allowEmptySelection, false, null);
					break;
				case AvatarSetting.HairType:
					ValidateModelReference(ref HairModelId, idToInfo, allowEmptySelection, true, list);
					break;
				case AvatarSetting.HairColor:
					break;
			}
		}

		/// <summary>
		/// Checks run in order. A known id is kept. Without a fallback list the id becomes null, ""
		/// included. A null id stays when setIfNull is off, and "" stays when empty is allowed.
		/// Otherwise the id of the first non-null entry is used, or null if there is none: Face
		/// "f9" against [f1, f2] becomes "f1".
		/// </summary>
		void ValidateModelReference(ref string modelId, Dictionary<string, BackendFileInfo> idToInfo,
			bool emptyAllowed, bool setIfNull,
			IEnumerable<BackendFileInfo> list = null) {
			if (modelId != null && idToInfo.ContainsKey(modelId)) {
				return;
			}

			if (list == null) {
				modelId = null;
				return;
			}

			if (!setIfNull && modelId == null) {
				return;
			}

			if (emptyAllowed && modelId == "") {
				return;
			}

			var info = list.FirstOrDefault(i => i != null);
			if (info == null) {
				modelId = null;
				return;
			}
			modelId = info.id;
		}

		/// <summary>
		/// Raises OnSettingsChanged with no change made; ValidateAgainstBackendList and direct
		/// field writes raise nothing on their own.
		/// </summary>
		public void TriggerChangeCallback() {
			_onSettingsChanged?.Invoke(this);
		}

		[field: NonSerialized] event Action<AvatarSettings> _onSettingsChanged;
	}
}
