/*
 * A URL and title pair stored in two private JSON fields; the public properties read and write
 * those fields with no checks.
 */
using System;
using Newtonsoft.Json;
using UnityEngine.Serialization;

namespace Synergy.SynergyAppState.Browser {
	[JsonObject(MemberSerialization.OptIn)]
	[Serializable]
	public class Bookmark {
		[JsonProperty]
		string _url;

		[JsonProperty]
		string _title;

		public string Url {
			get => _url;
			set => _url = value;
		}

		public string Title {
			get => _title;
			set => _title = value;
		}

		public Bookmark(string url, string title) {
			_url = url;
			_title = title;
		}


	}
}
