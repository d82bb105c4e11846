/*
 * Pushes a server's values of its synchronized config entries to clients over routed RPCs, and
 * lets each client run with them while the lock entry is on. Each instance joins a static list
 * when it is constructed, and a postfix on ZNet.Awake registers the handlers of every listed
 * instance. The server sends when a peer asks, and sends again to every peer whenever one of its
 * synced entries changes. A client applies the values only under lock, keeping its own in
 * LocalBaseValue, and puts every entry back when ZNet.Disconnect runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ServerSync;

/// <summary>
/// Sends a server's synced settings to its clients over the game's routed RPCs. A client whose
/// server has the lock entry On runs with the server's values and holds its own in LocalBaseValue
/// until it disconnects.
/// </summary>
[PublicAPI]
class ConfigSync
{
	private static readonly List<ConfigSync> configSyncs = new();

	public readonly string Name;
	public string? DisplayName;
	public string? CurrentVersion;
	public string? MinimumRequiredVersion;

	private readonly List<OwnConfigEntryBase> allConfigs = new();
	private readonly List<CustomSyncedValueBase> allCustomValues = new();
	/// <summary>The serialized server value of each entry that a locked client runs with.</summary>
	private readonly Dictionary<OwnConfigEntryBase, string> serverValues = new();
	private ConfigEntryBase? lockedConfig;
	private bool isSourceOfTruth = true;

	public event Action<bool>? SourceOfTruthChanged;

	public ConfigSync(string name)
	{
		Name = name;
		configSyncs.Add(this);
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
		configEntry.SettingChanged += (_, _) =>
		{
			// If serverValues holds the entry, this client runs under lock; a change that already
			// equals the server's value is the one RPC_ConfigSync made.
			if (serverValues.TryGetValue(syncedEntry, out string serverValue))
			{
				if (configEntry.GetSerializedValue() == serverValue) return;
				// A change from the client's own config file: the server's value stays live.
				T localValue = configEntry.Value;
				// Setting the server's value raises SettingChanged again, which stops at the check
				// above; the value the change set then goes to AssignLocalValue.
				configEntry.SetSerializedValue(serverValue);
				syncedEntry.AssignLocalValue(localValue);
			}
			else if (syncedEntry.SynchronizedConfig && ZNet.instance && ZNet.instance.IsServer())
			{
				// Each peer with a nonzero uid gets the whole set again, not only the changed
				// entry.
				foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(peer => peer.m_uid != 0))
					SendConfigs(peer.m_uid);
			}
		};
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

	private void SendConfigs(long target)
	{
		ZPackage package = new();
		package.Write(CurrentVersion ?? "");
		package.Write(MinimumRequiredVersion ?? "");
		package.Write(lockedConfig != null && ((IConvertible)lockedConfig.BoxedValue).ToInt32(CultureInfo.InvariantCulture) != 0);
		// Wire order is the two versions, the lock flag, the count, then section, key and value
		// per entry; RPC_ConfigSync reads them in the same order.
		OwnConfigEntryBase[] synced = allConfigs.Where(config => config.SynchronizedConfig).ToArray();
		package.Write(synced.Length);
		foreach (OwnConfigEntryBase config in synced)
		{
			package.Write(config.BaseConfig.Definition.Section);
			package.Write(config.BaseConfig.Definition.Key);
			package.Write(config.BaseConfig.GetSerializedValue());
		}
		ZRoutedRpc.instance.InvokeRoutedRPC(target, Name + " ConfigSync", package);
	}

	private void RPC_RequestAdminSync(long sender, ZPackage package)
	{
		if (ZNet.instance.IsServer() && ZNet.instance.GetPeer(sender) != null)
			SendConfigs(sender);
	}

	/// <summary>
	/// An empty minimum or an unparsable version never counts as below; 1.2 against 1.10 does,
	/// since Version compares each part as a number.
	/// </summary>
	private static bool IsBelow(string version, string minimum) =>
		minimum != "" && Version.TryParse(version, out Version? current) && Version.TryParse(minimum, out Version? required) && current < required;

	private void RPC_ConfigSync(long sender, ZPackage package)
	{
		if (ZNet.instance.IsServer()) return;
		string remoteVersion = package.ReadString();
		string remoteMinimum = package.ReadString();
		if (IsBelow(CurrentVersion ?? "", remoteMinimum) || IsBelow(remoteVersion, MinimumRequiredVersion ?? ""))
		{
			Debug.LogWarning($"{DisplayName ?? Name}: ignoring the server's configuration: this side runs {CurrentVersion} and needs {MinimumRequiredVersion}, the server runs {remoteVersion} and needs {remoteMinimum}");
			return;
		}
		bool locked = package.ReadBool();
		Dictionary<(string, string), string> values = new();
		// A section and key that repeats keeps its last value.
		for (int count = package.ReadInt(); count > 0; count--)
			values[(package.ReadString(), package.ReadString())] = package.ReadString();

		IsSourceOfTruth = false;
		foreach (OwnConfigEntryBase config in allConfigs.Where(config => config.SynchronizedConfig))
		{
			if (locked && values.TryGetValue((config.BaseConfig.Definition.Section, config.BaseConfig.Definition.Key), out string value))
			{
				// ??= keeps the first local value, so a second sync under lock doesn't store the
				// server's live value as the local one.
				config.LocalBaseValue ??= config.BaseConfig.BoxedValue;
				// This is recorded before the value is set, so the SettingChanged handler sees the
				// new server value and returns instead of restoring an older one.
				serverValues[config] = value;
				config.BaseConfig.SetSerializedValue(value);
			}
			else
			{
				ResetToLocal(config);
			}
		}
	}

	private void ResetToLocal(OwnConfigEntryBase config)
	{
		// The entry is dropped first because setting BoxedValue raises SettingChanged, and for a
		// listed entry the handler would put the server value back.
		serverValues.Remove(config);
		if (config.LocalBaseValue == null) return;
		config.BaseConfig.BoxedValue = config.LocalBaseValue;
		config.LocalBaseValue = null;
	}

	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
	private static class RegisterRPCs
	{
		private static void Postfix()
		{
			foreach (ConfigSync configSync in configSyncs)
			{
				ZRoutedRpc.instance.Register<ZPackage>("RequestAdminSync", configSync.RPC_RequestAdminSync);
				ZRoutedRpc.instance.Register<ZPackage>(configSync.Name + " ConfigSync", configSync.RPC_ConfigSync);
			}
		}
	}

	/// <summary>
	/// A client that leaves its server runs with its own values again.
	/// </summary>
	[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
	private static class ResetOnDisconnect
	{
		private static void Postfix(ZNet __instance)
		{
			// A server that drops a client keeps its own values.
			if (__instance.IsServer()) return;
			foreach (ConfigSync configSync in configSyncs)
			{
				foreach (OwnConfigEntryBase config in configSync.allConfigs)
					configSync.ResetToLocal(config);
				configSync.IsSourceOfTruth = true;
			}
		}
	}
}
