/*
 * Key/value entries for analytics and the collections that flatten them into a dictionary.
 * BaseAnalyticsEntry stores a serialized key and leaves Value to subclasses: AnalyticsEntry takes
 * its value in the constructor, while AnalyticsEntry<T> keeps it in a serialized field.
 * AnalyticsExposedEntryCollection<T> backs Collection with a serialized typed array, which
 * ToDictionary then reads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace BelvoTo.InternalBackend.Analytics
{
	[Serializable]
	public class AnalyticsEntryCollection
	{
		public virtual BaseAnalyticsEntry[] Collection { get; set; }

		public Dictionary<string, object> ToDictionary
		{
			get
			{
				var dictionary = new Dictionary<string, object>();
				foreach (var entry in Collection)
				{
					// Entries with a null or empty key are dropped, and on a duplicate key the
					// first entry wins; keys "a", "a", "" yield a single pair for "a".
					if (!string.IsNullOrEmpty(entry.Key) && !dictionary.ContainsKey(entry.Key))
					{
						dictionary.Add(entry.Key, entry.Value);
					}
				}

				return dictionary;
			}
		}
	}

	[Serializable]
	public class AnalyticsExposedEntryCollection<T> : AnalyticsEntryCollection where T : BaseAnalyticsEntry
	{
		[SerializeField] private T[] _collection;

		public override BaseAnalyticsEntry[] Collection
		{
			get
			{
				// Array covariance lets the T[] be returned as BaseAnalyticsEntry[] without a
				// copy, so storing an element of another entry type into the result throws
				// ArrayTypeMismatchException.
				BaseAnalyticsEntry[] values = _collection;
				return values;
			}
		}
	}

	[Serializable]
	public abstract class BaseExposedAnalyticsEntry<T> : BaseAnalyticsEntry where T : Component
	{
		[SerializeField] protected T Component;

		protected BaseExposedAnalyticsEntry(string key) : base(key)
		{
		}
	}

	[Serializable]
	public class AnalyticsEntry : BaseAnalyticsEntry
	{
		private readonly object _value;

		public AnalyticsEntry(string key, object value) : base(key)
		{
			_value = value;
		}

		public override object Value => _value;
	}

	[Serializable]
	public class AnalyticsEntry<T> : BaseAnalyticsEntry
	{
		[SerializeField] private T _value;

		public AnalyticsEntry(string key) : base(key)
		{
		}

		public override object Value => _value;
	}

	[Serializable]
	public abstract class BaseAnalyticsEntry
	{
		[SerializeField] private string _key;

		protected BaseAnalyticsEntry(string key)
		{
			_key = key;
		}

		public virtual string Key => _key;

		public abstract object Value { get; }
	}
}
