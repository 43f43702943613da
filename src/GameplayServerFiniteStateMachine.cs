/*
 * Chooses the state machine class for a gameplay server from the mode in its configuration, and
 * provides the base that game states hold. The factory switches on
 * configuration.gameplayServerMode. Each of the three mode-specific subclasses passes its six
 * arguments unchanged to GameplayServerFiniteStateMachine, which exposes them as get-only
 * properties.
 */
using System;
using BGNet.Core;
using BGNet.Logging;

/// <summary>
/// Used for GameplayServerMode.Countdown. It adds no members, so it behaves exactly like the base
/// class.
/// </summary>
internal class CountdownGameplayServerFiniteStateMachine : GameplayServerFiniteStateMachine
{
	public CountdownGameplayServerFiniteStateMachine(ITimeProvider timeProvider, IMultiplayerSessionManager multiplayerSessionManager, string ownerUserId, BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration, IServerBeatmapProvider beatmapProvider)
		: base(timeProvider, multiplayerSessionManager, ownerUserId, selectionMask, configuration, beatmapProvider)
	{	}
}

/// <summary>
/// Base for one state of a machine: the constructor stores the owning machine, and subclasses must
/// supply Init and Dispose.
/// </summary>
internal abstract class GameState : IDisposable
{
	/// <summary>
	/// Readonly, so a state stays bound to the machine it was constructed with.
	/// </summary>
	protected readonly GameplayServerFiniteStateMachine fsm;

	public GameState(GameplayServerFiniteStateMachine fsm)
	{
		this.fsm = fsm;
	}

	public abstract void Init();

	public abstract void Dispose();
}

/// <summary>
/// Maps the configured mode to a machine. Every branch forwards the same six arguments, with
/// creatorId becoming the machine's ownerUserId.
/// </summary>
internal static class GameplayServerFiniteStateMachineFactory
{
	public static GameplayServerFiniteStateMachine Create(ITimeProvider timeProvider, IMultiplayerSessionManager multiplayerSessionManager, string creatorId, BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration, IServerBeatmapProvider beatmapProvider)
	{
		switch (configuration.gameplayServerMode)
		{
			case GameplayServerMode.Countdown:
				return new CountdownGameplayServerFiniteStateMachine(timeProvider, multiplayerSessionManager, creatorId, selectionMask, configuration, beatmapProvider);
			case GameplayServerMode.Managed:
				return new ManagedGameplayServerFiniteStateMachine(timeProvider, multiplayerSessionManager, creatorId, selectionMask, configuration, beatmapProvider);
			case GameplayServerMode.QuickStartOneSong:
				return new QuickStartOneSongGameplayServerFiniteStateMachine(timeProvider, multiplayerSessionManager, creatorId, selectionMask, configuration, beatmapProvider);
			// A mode with no case, such as an unknown integer cast to the enum in Deserialize, is
			// logged and falls back to the plain base machine instead of throwing, so the caller
			// still gets a machine.
			default:
				Debug.LogError($"[GSFSM] Unexpected GameplayServerMode {configuration.gameplayServerMode}");
				return new GameplayServerFiniteStateMachine(timeProvider, multiplayerSessionManager, creatorId, selectionMask, configuration, beatmapProvider);
		}
	}
}

/// <summary>
/// Used for GameplayServerMode.Managed; it passes every argument straight to the base.
/// </summary>
internal class ManagedGameplayServerFiniteStateMachine : GameplayServerFiniteStateMachine
{
	public ManagedGameplayServerFiniteStateMachine(ITimeProvider timeProvider, IMultiplayerSessionManager multiplayerSessionManager, string ownerUserId, BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration, IServerBeatmapProvider beatmapProvider)
		: base(timeProvider, multiplayerSessionManager, ownerUserId, selectionMask, configuration, beatmapProvider)
	{	}
}

/// <summary>
/// Used for GameplayServerMode.QuickStartOneSong; like the other subclasses, it only forwards its
/// arguments.
/// </summary>
internal class QuickStartOneSongGameplayServerFiniteStateMachine : GameplayServerFiniteStateMachine
{
	public QuickStartOneSongGameplayServerFiniteStateMachine(ITimeProvider timeProvider, IMultiplayerSessionManager multiplayerSessionManager, string ownerUserId, BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration, IServerBeatmapProvider beatmapProvider)
		: base(timeProvider, multiplayerSessionManager, ownerUserId, selectionMask, configuration, beatmapProvider)
	{	}
}

/// <summary>
/// Stand-in base: keeps what it is given. The lobby, countdown and gameplay states are not part of this fragment.
/// </summary>
internal class GameplayServerFiniteStateMachine(ITimeProvider timeProvider, IMultiplayerSessionManager multiplayerSessionManager, string ownerUserId, BeatmapLevelSelectionMask selectionMask, GameplayServerConfiguration configuration, IServerBeatmapProvider beatmapProvider)
{
	/// <summary>
	/// Each property is set once from the primary constructor parameter of the same name and has no
	/// setter, so it stays fixed for the machine's lifetime.
	/// </summary>
	public ITimeProvider timeProvider { get; } = timeProvider;
	public IMultiplayerSessionManager multiplayerSessionManager { get; } = multiplayerSessionManager;
	public string ownerUserId { get; } = ownerUserId;
	public BeatmapLevelSelectionMask selectionMask { get; } = selectionMask;
	public GameplayServerConfiguration configuration { get; } = configuration;
	public IServerBeatmapProvider beatmapProvider { get; } = beatmapProvider;
}
