using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync;

/// <summary>
/// Keeps the settings registered with it, and the lock entry that decides whether a server's values
/// override a client's own.
/// </summary>
[PublicAPI]
class ConfigSync
{
	public readonly string Name;
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;

	private readonly List<OwnConfigEntryBase> allConfigs = new();
	private readonly List<CustomSyncedValueBase> allCustomValues = new();
	private ConfigEntryBase? lockedConfig;
	private bool isSourceOfTruth = true;

	public event Action<bool>? SourceOfTruthChanged;

	public ConfigSync(string name)
	{
		Name = name;
	}

	/// <summary>
	/// True while this side's own values are live.
	/// </summary>
	public bool IsSourceOfTruth
	{
		get => isSourceOfTruth;
		private set
		{
			if (value == isSourceOfTruth) return;
			isSourceOfTruth = value;
			SourceOfTruthChanged?.Invoke(value);
		}
	}

	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		allConfigs.Add(syncedEntry);
		return syncedEntry;
	}

	public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
	{
		lockedConfig = lockingConfig;
	}

	internal void AddCustomValue(CustomSyncedValueBase customValue)
	{
		allCustomValues.Add(customValue);
	}
}
