/*
 * Custom metadata of a backend file, stored as JSON text inside BackendFileInfo.customMetaData. It
 * carries memory usage, display texts, optional model bounds and upload choices. Copies duplicate
 * the list and the model metadata, so edits to a copy leave the source unchanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.InternalBackend
{
	[Serializable]
	public class CustomMetaData
	{
		public const string UploadChoice_IndividualMemUsages = "IndividualMemUsages";

		public long MemoryUsage;
		public string Title;
		public string Description;
		public string InfoUrl;
		public ModelMetaData ModelMetaData;
		public List<string> UploadChoices;

		public CustomMetaData GetCopy()
		{
			// A null UploadChoices list stays null in the copy instead of becoming an empty list.
			return new CustomMetaData
			{
				MemoryUsage = MemoryUsage,
				Title = Title,
				Description = Description,
				InfoUrl = InfoUrl,
				ModelMetaData = ModelMetaData?.GetCopy(),
				UploadChoices = UploadChoices == null ? null : new List<string>(UploadChoices)
			};
		}

		[System.Runtime.Serialization.OnSerializing]
		internal void OnSerializingMethod(System.Runtime.Serialization.StreamingContext context)
		{
		}

		[System.Runtime.Serialization.OnDeserialized]
		internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
		{
		}
	}

	[Serializable]
	public class ModelMetaData
	{
		/// <summary>
		/// Bounds is a nullable struct, so this assignment copies the value itself and not a
		/// reference.
		/// </summary>
		public Bounds? Bounds;

		public ModelMetaData GetCopy()
		{
			return new ModelMetaData { Bounds = Bounds };
		}
	}
}
