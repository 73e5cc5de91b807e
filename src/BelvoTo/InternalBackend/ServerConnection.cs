/*
 * Data shapes for backend JSON. VersionResponse holds service base URLs, a host check list and
 * live version bounds, and WorkspaceAccess describes access to one workspace. WorkspaceAccess maps
 * its fields to JSON names through JsonProperty, while VersionResponse relies on Newtonsoft's
 * default name matching, which ignores case when deserializing.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

#pragma warning disable CS0436

namespace BelvoTo.InternalBackend
{
	public class VersionResponse
	{
		public string identityServerBaseUrl;
		public string storageBaseUrl;
		public string webPortalBaseUrl;
		public string watermark;
		public string quickARAdressable;
		public List<HostCheckItem> HostCheckList;
		public string minimumLiveVersion;
		public string maximumLiveVersion;
		public string platformLiveVersion;
	}

	public class WorkspaceAccess
	{
		[JsonProperty("organizationIdentifier")]
		public string OrganizationId;
		[JsonProperty("workspaceIdentifier")]
		public string WorkspaceId;
		[JsonProperty("workspaceDisplayName")]
		public string WorkspaceDisplayName;
		[JsonProperty("role")]
		public SynergyRole Role;
		[JsonProperty("autojoin")]
		public string AutoJoinSpace;
		[JsonProperty("builder")]
		public bool IsBuilder;
		[JsonProperty("StartInTrainingPrograms")]
		public bool StartInTraining;
		/// <summary>
		/// CanBeNull marks Lms as possibly null, so readers should check it before use.
		/// </summary>
		[JsonProperty("lms"), CanBeNull]
		public string Lms;
	}
}
