/*
 * Resolves backend base addresses for storage, the portal, identity-server login, the Entra ID
 * token page and the Entra ID authorize endpoint, according to the environment chosen in this
 * component's serialized field. Each static getter reaches that field through the inherited
 * Instance and passes its per-service table to GetUrlForCurrentEnvironment. That method looks up
 * the chosen environment and falls back to the Live entry. Only storage can be redirected by a
 * non-empty override string, and a second overload joins a relative path onto the storage base.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.InternalBackend
{
	public class BackendEnvironmentSetup : MonoSingleton<BackendEnvironmentSetup>
	{
		/// <summary>
		/// Chosen in the Inspector; because Live is the enum's first value, an unset field resolves
		/// to Live.
		/// </summary>
		[SerializeField]
		private BackendEnvironment _backendEnvironment;

		/// <summary>
		/// When set, the storage address used instead of the environment's table entry.
		/// </summary>
		[SerializeField]
		private string _storageUrlOverride;

		/// <summary>
		/// Each table maps every environment to one base address; the Localhost entries differ only
		/// by port.
		/// </summary>
		private readonly Dictionary<BackendEnvironment, string> _storageUrls = new Dictionary<BackendEnvironment, string>
		{
			{ BackendEnvironment.Live, "https://storage.backend.example" },
			{ BackendEnvironment.Beta, "https://beta-storage.backend.example" },
			{ BackendEnvironment.Development, "https://storage-development.backend.example" },
			{ BackendEnvironment.Localhost, "https://localhost:44366" }
		};

		private readonly Dictionary<BackendEnvironment, string> _portalUrls = new Dictionary<BackendEnvironment, string>
		{
			{ BackendEnvironment.Live, "https://portal.backend.example" },
			{ BackendEnvironment.Beta, "https://beta-portal.backend.example" },
			{ BackendEnvironment.Development, "https://admin-website-development.backend.example" },
			{ BackendEnvironment.Localhost, "https://localhost:44322" }
		};

		private readonly Dictionary<BackendEnvironment, string> _identityServerLoginUrls = new Dictionary<BackendEnvironment, string>
		{
			{ BackendEnvironment.Live, "https://login.backend.example" },
			{ BackendEnvironment.Beta, "https://beta-login.backend.example" },
			{ BackendEnvironment.Development, "https://identityserver-dev.backend.example" },
			{ BackendEnvironment.Localhost, "https://localhost:44395" }
		};

		private readonly Dictionary<BackendEnvironment, string> _entraIdTokenUrls = new Dictionary<BackendEnvironment, string>
		{
			{ BackendEnvironment.Live, "https://portal.backend.example/sso-auth-spa.html" },
			{ BackendEnvironment.Beta, "https://beta-portal.backend.example/sso-auth-spa.html" },
			{ BackendEnvironment.Development, "https://admin-website-development.backend.example/sso-auth-spa.html" },
			{ BackendEnvironment.Localhost, "https://localhost:44322/sso-auth-spa.html" }
		};

		/// <summary>
		/// All four environments share the same organizations authorize endpoint, so switching
		/// environment does not change this address.
		/// </summary>
		private readonly Dictionary<BackendEnvironment, string> _entraIdAuthorizeUrls = new Dictionary<BackendEnvironment, string>
		{
			{ BackendEnvironment.Live, "https://login.microsoftonline.com/organizations/oauth2/v2.0/authorize" },
			{ BackendEnvironment.Beta, "https://login.microsoftonline.com/organizations/oauth2/v2.0/authorize" },
			{ BackendEnvironment.Development, "https://login.microsoftonline.com/organizations/oauth2/v2.0/authorize" },
			{ BackendEnvironment.Localhost, "https://login.microsoftonline.com/organizations/oauth2/v2.0/authorize" }
		};

		/// <summary>
		/// Logs the selected environment once so that the active backend shows up in the player
		/// log.
		/// </summary>
		private void Awake()
		{
			Debug.Log($"Backend environment: {_backendEnvironment}");
		}

		public static string GetStorageUrl()
		{
			// Any non-empty override wins over the table, even a whitespace-only string, and it is
			// returned exactly as configured.
			if (!string.IsNullOrEmpty(Instance._storageUrlOverride))
			{
				return Instance._storageUrlOverride;
			}
			return GetUrlForCurrentEnvironment(Instance._storageUrls);
		}

		public static string GetStorageUrl(string relativeUrl)
		{
			// TrimStart strips every leading slash, so the join yields a single separator:
			// "//files/a.png" becomes base + "/files/a.png". A trailing slash on the base is kept,
			// and a null relativeUrl throws here.
			relativeUrl = relativeUrl.TrimStart('/');
			return GetStorageUrl() + "/" + relativeUrl;
		}

		public static string GetPortalUrl()
		{
			return GetUrlForCurrentEnvironment(Instance._portalUrls);
		}

		public static string GetIdentityServerLoginUrl()
		{
			return GetUrlForCurrentEnvironment(Instance._identityServerLoginUrls);
		}

		public static string GetEntraIdTokenUrl()
		{
			return GetUrlForCurrentEnvironment(Instance._entraIdTokenUrls);
		}

		public static string GetEntraIdAuthorizeUrl()
		{
			return GetUrlForCurrentEnvironment(Instance._entraIdAuthorizeUrls);
		}

		/// <summary>
		/// If the selected environment has no entry, the Live entry is used instead.
		/// GetValueOrDefault returns null when Live is also missing.
		/// </summary>
		private static string GetUrlForCurrentEnvironment(Dictionary<BackendEnvironment, string> urls)
		{
			var backendEnvironment = Instance._backendEnvironment;
			if (urls.TryGetValue(backendEnvironment, out var url) == false)
			{
				return urls.GetValueOrDefault(BackendEnvironment.Live);
			}

			return url;
		}

		/// <summary>
		/// Values are 0 to 3 in this order, and the serialized field stores them by value.
		/// </summary>
		public enum BackendEnvironment
		{
			Live,
			Beta,
			Development,
			Localhost
		}
	}
}
