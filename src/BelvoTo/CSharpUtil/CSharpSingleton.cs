using System;

namespace BelvoTo.CSharpUtil
{
	/// <summary>
	/// A standard C# Singleton that lazy-loads a singleton instance.
	/// Define specific types of singletons by deriving from this one.
	/// </summary>
	public class CSharpSingleton<T> where T : class
	{
		#region Singleton

		/// <summary>
		/// Lazy and unsynchronized; two threads reading Instance at once can each create an
		/// instance.
		/// </summary>
		private static T _instance;
        
		/// <summary>
		/// The singleton
		/// </summary>
		public static T Instance
		{
			get
			{
				if (_instance == null) {
					// After DestroyInstance the next read creates a fresh instance.
					CreateInstance();
				}
				return _instance;
			}
		}
		#endregion        

		#region methods

		/// <summary>
		/// Create an instance of this singleton
		/// </summary>
		public static void CreateInstance()
		{
            
			if (_instance == null) {
				// Needs a public parameterless constructor; Activator throws
				// MissingMethodException otherwise, before the null check runs.
				_instance = Activator.CreateInstance(typeof(T)) as T;
				if (_instance == null) {
					throw new Exception("Failed to create instance " + typeof(T).Name);
				}
			}
		}

		/// <summary>
		/// Destroy the instance of this singleton
		/// </summary>
		public static void DestroyInstance()
		{
			_instance = null;
		}
        
		#endregion
	}
}
