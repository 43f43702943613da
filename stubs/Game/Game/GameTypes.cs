// Stand-in for the game's own types (Beat Saber's Main/BGLib assemblies, global namespace): PersistentSingleton<T>,
// SharedCoroutineStarter, MainFlowCoordinator, CoreGameHUDController, the level data a song scene carries
// (GameplayCoreSceneSetupData, IDifficultyBeatmap, BeatmapDifficulty, ...), set by StandIn.Host.PlaySong.
using System;
using System.Threading.Tasks;
using HMUI;
using UnityEngine;

[AttributeUsage(AttributeTargets.All)]
public sealed class DoesNotRequireDomainReloadInitAttribute : Attribute { }

/// <summary>Found, or made on a new DontDestroyOnLoad object, on first use; none is made once the game is quitting.</summary>
public class PersistentSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;
    private static readonly object _lock = new object();
    private static bool _applicationIsQuitting;

    public static T instance
    {
        get
        {
            if (_applicationIsQuitting)
            {
                Debug.LogWarning($"[Singleton] Instance '{typeof(T)}' already destroyed on application quit. Won't create again - returning null.");
                return null;
            }
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = (T)FindObjectOfType(typeof(T));
                    if (_instance == null)
                    {
                        var go = new GameObject(typeof(T).ToString());
                        _instance = go.AddComponent<T>();
                        DontDestroyOnLoad(go);
                    }
                }
                return _instance;
            }
        }
    }

    public static bool IsSingletonAvailable => !_applicationIsQuitting && _instance != null;
    public static void TouchInstance() => _ = instance;

    protected virtual void OnApplicationQuit() => _applicationIsQuitting = true;
}

public class SharedCoroutineStarter : PersistentSingleton<SharedCoroutineStarter> { }

/// <summary>The menu's root flow coordinator; StandIn.Host activates it when the menu first loads.</summary>
public class MainFlowCoordinator : FlowCoordinator
{
    protected override void DidActivate(bool firstActivation, bool addedToHierarchy, bool screenSystemEnabling)
    {
        if (firstActivation) SetTitle("", ViewController.AnimationType.None);
    }
}

/// <summary>The in-game HUD ("BasicGameHUD", or "FlyingGameHUD" on 360/90 levels) made by StandIn.Host.PlaySong.</summary>
public class CoreGameHUDController : MonoBehaviour { }

/// <summary>The game's cached physics raycaster, handed to VR raycasters.</summary>
public class PhysicsRaycasterWithCache { }

public class ScenesTransitionSetupDataSO : ScriptableObject { }
public class MenuScenesTransitionSetupDataSO : ScenesTransitionSetupDataSO { }

public class EnvironmentInfoSO : ScriptableObject
{
    public string serializedName { get; internal set; } = "DefaultEnvironment";
    public string environmentName { get; internal set; } = "Default";
}

public enum BeatmapDifficulty { Easy, Normal, Hard, Expert, ExpertPlus }

public static class BeatmapDifficultyMethods
{
    public static string Name(this BeatmapDifficulty difficulty) => difficulty switch
    {
        BeatmapDifficulty.Easy => "Easy",
        BeatmapDifficulty.Normal => "Normal",
        BeatmapDifficulty.Hard => "Hard",
        BeatmapDifficulty.Expert => "Expert",
        BeatmapDifficulty.ExpertPlus => "Expert+",
        _ => "Unknown",
    };

    public static string SerializedName(this BeatmapDifficulty difficulty) => difficulty.ToString();
}

public class PlayerSpecificSettings
{
    public bool noTextsAndHuds { get; internal set; }
    public bool leftHanded { get; internal set; }
    public float playerHeight { get; internal set; } = 1.8f;
    public PlayerSpecificSettings() { }
    public PlayerSpecificSettings(bool noTextsAndHuds) { this.noTextsAndHuds = noTextsAndHuds; }
}

public class BeatmapCharacteristicSO : ScriptableObject
{
    public string serializedName { get; internal set; } = "Standard";
    public bool containsRotationEvents { get; internal set; }
    public bool requires360Movement { get; internal set; }
}

public interface IReadonlyBeatmapData
{
    int spawnRotationEventsCount { get; }
    int cuttableNotesCount { get; }
}

public interface IBeatmapLevel
{
    string levelID { get; }
    string songName { get; }
    string songSubName { get; }
    string songAuthorName { get; }
    string levelAuthorName { get; }
    float beatsPerMinute { get; }
    float songDuration { get; }
}

public interface IDifficultyBeatmapSet
{
    BeatmapCharacteristicSO beatmapCharacteristic { get; }
}

public interface IDifficultyBeatmap
{
    IBeatmapLevel level { get; }
    IDifficultyBeatmapSet parentDifficultyBeatmapSet { get; }
    BeatmapDifficulty difficulty { get; }
    int difficultyRank { get; }
    Task<IReadonlyBeatmapData> GetBeatmapDataAsync(EnvironmentInfoSO environmentInfo, PlayerSpecificSettings playerSpecificSettings);
}

public class GameplayCoreSceneSetupData
{
    public readonly IDifficultyBeatmap difficultyBeatmap;
    public readonly EnvironmentInfoSO environmentInfo;
    public readonly PlayerSpecificSettings playerSpecificSettings;

    public GameplayCoreSceneSetupData(IDifficultyBeatmap difficultyBeatmap, EnvironmentInfoSO environmentInfo, PlayerSpecificSettings playerSpecificSettings)
    {
        this.difficultyBeatmap = difficultyBeatmap;
        this.environmentInfo = environmentInfo;
        this.playerSpecificSettings = playerSpecificSettings;
    }
}

namespace StandIn
{
    /// <summary>The song StandIn.Host.PlaySong plays: its name, difficulty and whether it rotates (360/90).</summary>
    internal sealed class SongLevel : IBeatmapLevel, IDifficultyBeatmapSet, IDifficultyBeatmap, IReadonlyBeatmapData
    {
        private readonly BeatmapCharacteristicSO _characteristic;
        public SongLevel(string songName, BeatmapDifficulty difficulty, bool is360)
        {
            this.songName = songName;
            this.difficulty = difficulty;
            spawnRotationEventsCount = is360 ? 24 : 0;
            _characteristic = ScriptableObject.CreateInstance<BeatmapCharacteristicSO>();
            _characteristic.serializedName = is360 ? "360Degree" : "Standard";
            _characteristic.containsRotationEvents = is360;
            _characteristic.requires360Movement = is360;
        }

        /// <summary>
        /// Artist, mapper, tempo, length and note count are fixed for every song. The level ID is
        /// the name with spaces removed ("My Song" gives "custom_level_MySong"), while a real level
        /// takes these from its own data.
        /// </summary>
        public string levelID => "custom_level_" + songName.Replace(" ", "");
        public string songName { get; }
        public string songSubName => "";
        public string songAuthorName => "Stand-in Artist";
        public string levelAuthorName => "Stand-in Mapper";
        public float beatsPerMinute => 120f;
        public float songDuration => 180f;
        public BeatmapCharacteristicSO beatmapCharacteristic => _characteristic;
        public IBeatmapLevel level => this;
        public IDifficultyBeatmapSet parentDifficultyBeatmapSet => this;
        public BeatmapDifficulty difficulty { get; }
        public int difficultyRank => (int)difficulty * 2 + 1;
        public int spawnRotationEventsCount { get; }
        /// <summary>
        /// GetBeatmapDataAsync below ignores the environment and player settings and returns this
        /// same object. The game builds a level's beatmap data from its map for those settings.
        /// </summary>
        public int cuttableNotesCount => 400;

        /// <summary>Loads off the calling thread, as the game does, so a caller that blocks on it does not deadlock.</summary>
        public Task<IReadonlyBeatmapData> GetBeatmapDataAsync(EnvironmentInfoSO environmentInfo, PlayerSpecificSettings playerSpecificSettings) =>
            Task.Run<IReadonlyBeatmapData>(async () => { await Task.Delay(5).ConfigureAwait(false); return this; });
    }
}
