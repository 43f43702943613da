using BeatSaberMarkupLanguage;
using IPA.Utilities;
using System.Linq;
using UnityEngine;

namespace BELRORIA
{
    /// <summary>
    /// Inherit from this base class *WHEN* you want to create a persistent singleton.
    /// i.e., there should be an instance of this object throughout the lifetime of this game.
    /// The object created is DontDestroyOnLoad, and is carried over scene changes.
    /// </summary>
    /// <typeparam name="T">Put what you are inheriting from LocalSingleton. i.e.: public class T : PersistentSingleton<T></typeparam>
    public class PersistentSingletonWithRaycast<T> : MonoBehaviour where T : MonoBehaviour
    {
        [DoesNotRequireDomainReloadInit]
        protected static object _lock = new object();

        protected static T _instance;

        protected static bool _applicationIsQuitting = false;

        /// <summary>
        /// Singleton-ified instance accessor.
        /// </summary>
        public static T instance
        {
            get
            {
                // Once the quitting flag is set, this returns null rather than building a new
                // object.
                if (_applicationIsQuitting)
                {
                    Logger.log.Warn($"[Singleton] Instance '{typeof(T)}' already destroyed on application quit. Won't create again - returning null.");
                    return null;
                }

                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = (T)FindObjectOfType(typeof(T));

                        // With more than one live instance, the first one found is returned and no
                        // object is created.
                        if (FindObjectsOfType(typeof(T)).Length > 1)
                        {
                            Logger.log.Error("[Singleton] Something went really wrong  - there should never be more than 1 singleton! Reopenning the scene might fix it.");
                            return _instance;
                        }

                        if (_instance == null)
                        {
                            var singleton = new GameObject(typeof(T).Name);
                            
                            // The game's canvas named "DropdownTableView" is the template here.
                            // First throws if no such canvas is loaded, so this getter must not
                            // run before that UI exists.
                            singleton.AddComponent<Canvas>(Resources.FindObjectsOfTypeAll<Canvas>().First(canvas => canvas.name == "DropdownTableView"));
                            // The private field is set through reflection so the VR raycaster uses
                            // the shared physics raycaster.
                            singleton.gameObject.AddComponent<VRUIControls.VRGraphicRaycaster>().SetField("_physicsRaycaster", BeatSaberUI.PhysicsRaycasterWithCache);
                            singleton.gameObject.AddComponent<CanvasGroup>();
                            // T is added last because Unity runs Awake inside AddComponent. The
                            // Canvas, raycaster and CanvasGroup therefore already exist when T's
                            // Awake runs.
                            _instance = singleton.AddComponent<T>();
                            DontDestroyOnLoad(singleton);
                        }
                    }

                    return _instance;
                }
            }
        }
    }
}
