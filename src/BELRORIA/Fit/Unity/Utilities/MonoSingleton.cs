/*
 * Gives each MonoBehaviour type T one shared instance. The first access to Instance adopts an
 * existing object of that type, or else creates a GameObject carrying T that survives scene loads.
 * After OnApplicationQuit, a missing instance is not recreated, so Instance returns null.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace BELRORIA.Fit.Unity.Utilities
{

	public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		private static object _lock = new object();
		private static T _instance = default(T);
		private static bool _applicationQuitting = false;
		[Preserve]
		public static T Instance
		{
			get
			{
				lock (_lock)
				{
					if (_instance == null && !_applicationQuitting)
					{
						T[] array = (T[])FindObjectsOfType(typeof(T));
						if (array.Length == 0)
						{
							_instance = new GameObject(typeof(T).ToString()).AddComponent<T>();
							DontDestroyOnLoad(_instance.gameObject);
						}
						else
						{
							// When several objects already exist, the first one found is used.
							_instance = array[0];
						}
					}
					return _instance;
				}
			}
		}
		public virtual void OnApplicationQuit()
		{
			_applicationQuitting = true;
		}
		[Preserve]
		public static void Touch()
		{
			_ = Instance;
		}
	}


    internal class SharedMonoBehaviour : MonoSingleton<SharedMonoBehaviour>
    {

    }
}
