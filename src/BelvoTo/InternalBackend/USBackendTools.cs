/*
 * Helpers for calling the backend through HttpClient: reading replies that may be gzip-compressed,
 * adding app-information and gzip headers to a client, building query strings and multipart forms,
 * and hashing file contents with MD5. SetupRestClient asks servers for gzip, and the Unpack
 * methods undo it when the reply's Content-Encoding lists gzip. Search URIs are built by chaining
 * parameter helpers that share one isFirstParameter flag, so the first written parameter gets '?'
 * and later ones '&'. Every form starts with a random 40-character boundary and is filled with
 * text parts from GenerateStringContent or with stream and byte-array parts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.InternalBackend
{
	public static class USBackendTools
	{
		/// <summary>
		/// Returns null when there is no response or no content; otherwise returns the body as
		/// text, gunzipping the fully buffered body in memory and decoding it as UTF-8 when
		/// Content-Encoding lists gzip.
		/// </summary>
		public static async Task<string> UnpackResponseString(HttpResponseMessage response)
		{
			if (response?.Content == null)
			{
				return null;
			}

			// Without gzip, ReadAsStringAsync takes the charset from the content headers, unlike
			// the fixed UTF-8 decode used for gzip bodies below.
			if (!response.Content.Headers.ContentEncoding.Contains("gzip"))
			{
				return await response.Content.ReadAsStringAsync();
			}

			byte[] prefix = await response.Content.ReadAsByteArrayAsync();
			using var decompressedStream = new MemoryStream();
			// Decompression works on the whole body held in memory, so a large reply needs room
			// for both the compressed and decompressed copies at once.
			using (var decompressionStream = new GZipStream(new MemoryStream(prefix), CompressionMode.Decompress))
			{
				await decompressionStream.CopyToAsync(decompressedStream);
			}

			return Encoding.UTF8.GetString(decompressedStream.ToArray());
		}

		/// <summary>
		/// Byte counterpart of UnpackResponseString with the same null and gzip rules, but returns
		/// raw bytes with no text decoding.
		/// </summary>
		public static async Task<byte[]> UnpackResponseBytes(HttpResponseMessage response)
		{
			if (response?.Content == null)
			{
				return null;
			}

			if (!response.Content.Headers.ContentEncoding.Contains("gzip"))
			{
				return await response.Content.ReadAsByteArrayAsync();
			}

			byte[] prefix = await response.Content.ReadAsByteArrayAsync();
			using var decompressedStream = new MemoryStream();
			using (var decompressionStream = new GZipStream(new MemoryStream(prefix), CompressionMode.Decompress))
			{
				await decompressionStream.CopyToAsync(decompressedStream);
			}

			return decompressedStream.ToArray();
		}

		/// <summary>
		/// Header names and the User-Agent value that AddInfoHeaders supplies; SetupRestClient
		/// makes them default headers, so they go with every request from that client.
		/// </summary>
		private const string PartnerCuaGuid = "YOUR-PARTNER-CUA-GUID";
		private const string UserAgentHeader = "User-Agent";
		private const string AppName = "US-App-Name";
		private const string AppVersion = "US-App-Version";
		private const string AppPlatform = "US-App-Platform";
		private const string AppInstallId = "US-App-Install-Id";
		private const string AppLaunchId = "US-App-Launch-Id";

		/// <summary>
		/// Multipart field names that MakeFormContent gives to each upload part.
		/// </summary>
		private const string VanillaFileFormString = "VanillaFile";
		private const string FileFormString = "File";
		private const string ThumbnailFileFormString = "Thumbnail";
		private const string PanoramaThumbnailFileFormString = "PanoramaThumbnail";
		private const string ContentMetadataFileFormString = "ContentMetadataFile";
		private const string IDFormString = "Id";
		private const string MetadataFormString = "CustomMetaData";
		private const string ContainersFormString = "Containers";
		private const string TagsFormString = "Tags";
		private const string LanguagesFormString = "Languages";
		private const string OverrideFileNameFormString = "OverrideOriginalFilename";

		private const string FileExtensionFormString = "FileExtensions";
		private const string ExcludeContainersFormString = "ContainersExcluded";
		private const string ExcludeLanguagesFormString = "LanguagesExcluded";
		private const string ExcludeTagsFormString = "TagsExcluded";
		private const string ExcludeFileExtensionsFormString = "FileExtensionsExcluded";

		private const string IncludeSharedWorkspaceFormString = "IncludeSharedWorkspace";

		/// <summary>
		/// Clearing first lets an existing client be reconfigured; the gzip Accept-Encoding is
		/// added whether or not the other headers are, and TryAddWithoutValidation skips format
		/// checks on it.
		/// </summary>
		public static void SetupRestClient(HttpClient httpClient, bool clearExistingHeaders = false, bool addDefaultInfoHeaders = true)
		{
			if (clearExistingHeaders)
			{
				httpClient.DefaultRequestHeaders.Clear();
			}

			if (addDefaultInfoHeaders)
			{
				foreach ((string headerName, string headerValue) in GetAppInfoHeaders())
				{
					// Unlike TryAddWithoutValidation, Add validates each value and throws
					// FormatException on one it cannot parse.
					httpClient.DefaultRequestHeaders.Add(headerName, headerValue);
				}
			}

			httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Encoding", "gzip");
		}

		/// <summary>
		/// Builds a form with one "id" part per file id, in the order given; an empty sequence
		/// gives a form with no parts.
		/// </summary>
		internal static MultipartFormDataContent MakeFormIdList(IEnumerable<string> fileIds)
		{
			var value = new MultipartFormDataContent(MakeBoundary());

			foreach (var fileId in fileIds)
			{
				value.Add(GenerateStringContent(fileId, "id"));
			}

			return value;
		}

		/// <summary>
		/// Dictionary.Add throws if a name is already present, which GetAppInfoHeaders avoids by
		/// always passing a new dictionary.
		/// </summary>
		private static void AddInfoHeaders(ref Dictionary<string, string> headerDict)
		{
			var clientInformation = MonoSingleton<ApplicationInformationUtility>.Instance.ClientInformation;

			headerDict.Add(UserAgentHeader, PartnerCuaGuid);
			headerDict.Add(AppName, clientInformation.ApplicationName);
			headerDict.Add(AppVersion, clientInformation.Version);
			headerDict.Add(AppPlatform, clientInformation.CurrentPlatform);
			headerDict.Add(AppInstallId, clientInformation.InstallationID);
			headerDict.Add(AppLaunchId, MonoSingleton<ApplicationInformationUtility>.Instance.UniqueLaunchId);
		}

		private static Dictionary<string, string> GetAppInfoHeaders()
		{
			var value = new Dictionary<string, string>();
			AddInfoHeaders(ref value);

			return value;
		}

		/// <summary>
		/// Each non-empty list entry becomes its own repeated parameter, values appended as given,
		/// and IncludeSharedWorkspace always ends the query. Example: uri "files", containers [a,
		/// ""], tags [t], other lists empty, false gives
		/// "files?Containers=a&amp;Tags=t&amp;IncludeSharedWorkspace=False".
		/// </summary>
		internal static string ConstructSearchURI(string uri, List<string> containers, List<string> tags, List<string> languages, List<string> fileExtensions, List<string> excludeContainers, List<string> excludeTags, List<string> excludeLanguages, List<string> excludeFileExtensions, bool includeSharedWorkspace)
		{
			var isFirstParameter = true;

			uri += ListToURIParameters(ref isFirstParameter, "Containers=", containers);
			uri += ListToURIParameters(ref isFirstParameter, "Tags=", tags);
			uri += ListToURIParameters(ref isFirstParameter, "Languages=", languages);
			uri += ListToURIParameters(ref isFirstParameter, "FileExtensions=", fileExtensions);
			uri += ListToURIParameters(ref isFirstParameter, "ContainersExcluded=", excludeContainers);
			uri += ListToURIParameters(ref isFirstParameter, "TagsExcluded=", excludeTags);
			uri += ListToURIParameters(ref isFirstParameter, "LanguagesExcluded=", excludeLanguages);
			uri += ListToURIParameters(ref isFirstParameter, "FileExtensionsExcluded=", excludeFileExtensions);
			uri += BoolToURIParameters(ref isFirstParameter, "IncludeSharedWorkspace=", includeSharedWorkspace);
			return uri;
		}

		/// <summary>
		/// Adds only the shared-workspace flag and always opens with '?', so uri is expected not to
		/// carry a query already.
		/// </summary>
		internal static string ConstructURI(string uri, bool includeSharedWorkspace)
		{
			var isFirstParameter = true;

			uri += BoolToURIParameters(ref isFirstParameter, "IncludeSharedWorkspace=", includeSharedWorkspace);
			return uri;
		}

		//For sending things like GUIDs
		internal static MultipartFormDataContent MakeSimpleFormContent(string value, string name)
		{
			var result = new MultipartFormDataContent(MakeBoundary())
			{
				GenerateStringContent(value, name)
			};

			return result;
		}

		/// <summary>
		/// Wraps the bytes as a single file part; an empty or omitted parameterName becomes
		/// "value".
		/// </summary>
		internal static MultipartFormDataContent MakeSimpleFormContent(byte[] value, string fileName, string parameterName = "")
		{
			if (string.IsNullOrEmpty(parameterName))
			{
				parameterName = "value";
			}

			var form = CreateDefault();
			form.Add(new ByteArrayContent(value), parameterName, fileName);

			return form;
		}

		private static MultipartFormDataContent CreateDefault()
		{
			return new MultipartFormDataContent(MakeBoundary());
		}

		/// <summary>
		/// Assembles an upload form in which each part is optional, but settings and its
		/// Containers, Tags and Languages lists are read unconditionally, and empty entries in
		/// those lists are skipped.
		/// </summary>
		internal static MultipartFormDataContent MakeFormContent
		(
			BackendFileInfo fileInfo,
			byte[] vanillaFileBytes,
			string vanillaFileName,
			byte[] fileBytes,
			string filename,
			UploadSettings settings,
			CustomMetaData
				metaData,
			byte[] thumbnailBytes,
			string thumbnailFileName,
			byte[] panoramaThumbnailBytes,
			string panoramaThumbnailFileName,
			byte[] contentMetadataBytes,
			string contentMetadataFileName
		)
		{
			var form = new MultipartFormDataContent(MakeBoundary());

			if (fileInfo != null)
			{
				form.Add(GenerateStringContent(fileInfo.id, IDFormString));
			}

			//Only put an explicitly given name if there's not a fileBytes. Otherwise, it'll get the fileBytes filename anyway.
			if (fileBytes == null && !string.IsNullOrEmpty(filename))
			{
				form.Add(GenerateStringContent(filename, OverrideFileNameFormString));
			}

			foreach (string id in settings.Containers)
			{
				if (!string.IsNullOrEmpty(id))
				{
					form.Add(GenerateStringContent(id, ContainersFormString));
				}
			}

			foreach (string id in settings.Tags)
			{
				if (!string.IsNullOrEmpty(id))
				{
					form.Add(GenerateStringContent(id, TagsFormString));
				}
			}

			foreach (string id in settings.Languages)
			{
				if (!string.IsNullOrEmpty(id))
				{
					form.Add(GenerateStringContent(id, LanguagesFormString));
				}
			}

			if (metaData != null)
			{
				// The arguments ask for type names where a runtime type differs from the declared
				// one, so derived metadata can be read back as the same type, and keep null
				// members; the result goes as one text part.
				string meta = JsonHelper.ToJson(metaData, false, TypeNameHandling.Auto, NullValueHandling.Include);

				form.Add(GenerateStringContent(meta, MetadataFormString, false));
			}

			// The vanilla file, both thumbnails and the content metadata each need bytes and a
			// non-empty name, or their part is left out.
			if (vanillaFileBytes != null && !string.IsNullOrEmpty(vanillaFileName))
			{
				var stream = new MemoryStream(vanillaFileBytes);
				form.Add(new StreamContent(stream), VanillaFileFormString, vanillaFileName);
			}

			if (fileBytes != null)
			{
				// A missing filename falls back to fileInfo.originalFileName; with neither, only
				// an error is logged and the part is still added under the empty or null name.
				if (string.IsNullOrEmpty(filename))
				{
					if (fileInfo == null)
					{
						Debug.LogError("File form must have either a backend info file or a filename!");
					}
					else
					{
						filename = fileInfo.originalFileName;
					}
				}

				var stream = new MemoryStream(fileBytes);
				form.Add(new StreamContent(stream), FileFormString, filename);
			}

			if (thumbnailBytes != null && !string.IsNullOrEmpty(thumbnailFileName))
			{
				var stream = new MemoryStream(thumbnailBytes);
				form.Add(new StreamContent(stream), ThumbnailFileFormString, thumbnailFileName);
			}

			if (panoramaThumbnailBytes != null && !string.IsNullOrEmpty(panoramaThumbnailFileName))
			{
				var stream = new MemoryStream(panoramaThumbnailBytes);
				form.Add(new StreamContent(stream), PanoramaThumbnailFileFormString, panoramaThumbnailFileName);
			}

			if (contentMetadataBytes != null && !string.IsNullOrEmpty(contentMetadataFileName))
			{
				var stream = new MemoryStream(contentMetadataBytes);
				form.Add(new StreamContent(stream), ContentMetadataFileFormString, contentMetadataFileName);
			}

			return form;
		}

		/// <summary>
		/// A boundary only has to be absent from the part contents; 40 random letters and digits
		/// make a clash with the body unlikely.
		/// </summary>
		private static string MakeBoundary()
		{
			string value = "";

			var random = new System.Random();
			const string chars = "abcdefghijklmnopqrstuvwxyz0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
			for (var i = 0; i < 40; i++)
			{
				value += chars[random.Next(0, chars.Length - 1)];
			}

			return value;
		}

		/// <summary>
		/// Writes one name=value pair per non-empty entry and clears the shared flag only when
		/// something was written, so an empty list leaves the next helper to open the query with
		/// '?'.
		/// </summary>
		private static string ListToURIParameters(ref bool isFirstParameter, string parameterName, IEnumerable<string> parameterList)
		{
			string value = "";
			foreach (string parameter in parameterList.Where(parameter => !string.IsNullOrEmpty(parameter)))
			{
				value += isFirstParameter ? "?" : "&";
				value += parameterName + parameter;
				isFirstParameter = false;
			}

			return value;
		}

		/// <summary>
		/// Always writes its parameter and clears the flag; the bool appears as "True" or "False".
		/// </summary>
		private static string BoolToURIParameters(ref bool isFirstParameter, string parameterName, bool parameterValue)
		{
			string value = "";
			value += isFirstParameter ? "?" : "&";
			value += parameterName + parameterValue;
			isFirstParameter = false;

			return value;
		}

		/// <summary>
		/// ThreadStatic gives each thread its own MD5 instance, since one hash object must not
		/// compute on two threads at once; the field starts null on every thread, which GetMD5
		/// handles.
		/// </summary>
		[ThreadStatic]
		private static MD5CryptoServiceProvider _md5;

		/// <summary>
		/// Several parts may share one name, as the id, Containers, Tags and Languages lists rely
		/// on, and the server reads them as repeated values.
		/// </summary>
		private static StringContent GenerateStringContent(string content, string name, bool escapeString = true)
		{
			var value = new StringContent(content, Encoding.UTF8);

			value.Headers.ContentDisposition =
				new ContentDispositionHeaderValue("form-data")
				{
					Name = name
				};

			value.Headers.ContentType = new MediaTypeHeaderValue("multipart/form-data");
			value.Headers.ContentType.CharSet = "utf-8";

			return value;
		}

		/// <summary>
		/// Creates the instance lazily on first use in each thread and reuses it for later hashes
		/// on that thread.
		/// </summary>
		private static MD5CryptoServiceProvider GetMD5()
		{
			if (_md5 == null)
			{
				_md5 = new MD5CryptoServiceProvider();
			}

			return _md5;
		}

		/// <summary>
		/// Returns the 16-byte MD5 digest in Base64, which is always 24 characters ending in "==".
		/// </summary>
		public static string GetMd5Hash64(byte[] fileBytes)
		{
			string value = System.Convert.ToBase64String(GetMD5().ComputeHash(fileBytes));

			return value;
		}

		/// <summary>
		/// Hashes the file by streaming it, so it need not be loaded whole; the result equals the
		/// byte overload's for the same contents.
		/// </summary>
		public static string GetMd5Hash64(string filePath)
		{
			using var stream = File.OpenRead(filePath);
			string value = System.Convert.ToBase64String(GetMD5().ComputeHash(stream));

			return value;
		}
	}
}
