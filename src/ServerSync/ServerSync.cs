/*
 * Wraps config values for syncing. SyncedConfigEntry<T> forwards Value to a BepInEx ConfigEntry,
 * and CustomSyncedValue<T> holds a boxed value that raises ValueChanged on each set. Both keep a
 * LocalBaseValue slot. Their AssignLocalValue either writes the live value or parks the new one in
 * that slot: config entries choose by a null check on LocalBaseValue, custom values by whether
 * this side is the source of truth.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ServerSync;

[PublicAPI]
abstract class OwnConfigEntryBase
{
	public object? LocalBaseValue;

	public abstract ConfigEntryBase BaseConfig { get; }
	
	public bool SynchronizedConfig = true;
}

[PublicAPI]
class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;

	public override ConfigEntryBase BaseConfig => SourceConfig;

	public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
	{
		SourceConfig = sourceConfig;
	}

	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}


	/// <summary>
	/// run this inside config changed event to support load order agnostic
	/// </summary>
	public void AssignLocalValue(T value)
	{
		// With a null LocalBaseValue the value goes straight into SourceConfig. Otherwise
		// SourceConfig is left alone and only LocalBaseValue changes.
		if (LocalBaseValue is null)
			Value = value;
		else
			LocalBaseValue = value;
	}
}

abstract class CustomSyncedValueBase
{
	public object? LocalBaseValue;
	
	public event Action? ValueChanged;
	public readonly string Identifier;
	public readonly Type Type;
	private object boxedValue;

	public object BoxedValue
	{
		get => boxedValue;
		set
		{
			boxedValue = value;
			// Fires on every set, even when the new value equals the old one.
			ValueChanged?.Invoke();
		}
	}

	protected bool localIsOwner;

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
	{
		Identifier = identifier;
		Type = type;
		configSync.AddCustomValue(this);
		// localIsOwner starts from configSync.IsSourceOfTruth and then follows each
		// SourceOfTruthChanged event.
		localIsOwner = configSync.IsSourceOfTruth;
		configSync.SourceOfTruthChanged += (truth) => localIsOwner = truth;
	}
}

[PublicAPI]
sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	public T Value
	{
		get => (T)BoxedValue;
		set => BoxedValue = value!;
	}

	/// <param name="configSync">the configsync</param>
	/// <param name="identifier">The name of this synced config</param>
	/// <param name="value">initial value</param>
	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier, typeof(T)) => Value = value;

	/// <summary>
	/// run this inside config changed event to support load order agnostic
	/// </summary>
	public void AssignLocalValue(T value)
	{
		if (localIsOwner)
			Value = value;
		else
			LocalBaseValue = value;
	}
}

class ConfigurationManagerAttributes
{
    [UsedImplicitly] public bool? ReadOnly = false;
}
