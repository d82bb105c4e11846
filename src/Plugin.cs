/*
 * Sets up the plugin by binding its configuration entries, registering them with ServerSync,
 * applying every Harmony patch in the assembly and watching the config file for edits. It also
 * holds the static values the patches share: the level bands and their roll chances, the
 * difficulty number, the ZDO key that marks a levelled character and the last version mismatch
 * text. Awake binds the entries before it patches.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BuffedMonsters.Functions;
using HarmonyLib;
using ServerSync;

namespace BuffedMonsters
{
	[BepInPlugin(modGUID, modName, modVersion)]
	public class Plugin : BaseUnityPlugin
	{
		private const string modGUID = "seltetor.BuffedMonsters";
		public const string modName = "BuffedMonsters";
		public const string modAuthor = "seltetor";
		public const string modVersion = "1.1.0";
		public const string modLink = "https://valheim.thunderstore.io/package/seltetor/BuffedMonsters/";

		private static string configFileName = "seltetor.BuffedMonsters.cfg";
		private static string configFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + configFileName;

		public static readonly ManualLogSource BMLogger = BepInEx.Logging.Logger.CreateLogSource(modName);
		private static readonly Harmony _harmony = new(modGUID);

		/// <summary>
		/// The minimum required version equals the current one, so no older version meets the
		/// minimum.
		/// </summary>
		private static readonly ConfigSync _configSync = new(modGUID)
		{
			DisplayName = modName,
			CurrentVersion = modVersion,
			MinimumRequiredVersion = modVersion
		};

		//Config sync
		private static ConfigEntry<Toggle> _serverConfigLocked;
		
		public static ConfigEntry<BuffedDifficulty> _buffedDifficulty;
		public static ConfigEntry<float> _baseDamageMultiplier;
		
		/// <summary>
		/// The character patches overwrite this from Buff Difficulty before each use and raise 1 to
		/// 2.
		/// </summary>
		public static int currentDifficulty = 1;
		/// <summary>
		/// Hashed name used as a ZDO bool key, so each character's level is rolled only once.
		/// </summary>
		public static int buffedMobs = "buffedMobs".GetStableHashCode();
		
		
		/// <summary>
		/// The bands are low 1 to 4, mid 5 to 7 and high 8 to 10, each ending one below the next
		/// band's start.
		/// </summary>
		public static int lowLevel = 1;
		public static int midLevel = 5;
		public static int highLevel = 8;
		public static int maxLevel = 10;
		
		/// <summary>
		/// Percent weights for the bands; the defaults sum to 100, and the roll range is their sum.
		/// </summary>
		public static int lowLevelChance = 40;
		public static int midLevelChance = 45;
		public static int highLevelChance = 15;

		public static string connectionError = "";

		/// <summary>
		/// Held here: a watcher that nothing references is collected and stops raising events.
		/// </summary>
		private FileSystemWatcher _configWatcher;
		

		/// <summary>
		/// Tags the description with the entry's sync state, binds it, and registers it with
		/// ConfigSync, which keeps it local when synchronizedConfig is false.
		/// </summary>
		private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description,  bool synchronizedConfig = true)
		{
			ConfigDescription extendedDescription =
				new(
					description.Description +
					(synchronizedConfig ? " [Synced with Server]" : " [Not Synced with Server]"),
					description.AcceptableValues, description.Tags);
			ConfigEntry<T> configEntry = base.Config.Bind(group, name, value, extendedDescription);

			SyncedConfigEntry<T> syncedConfigEntry = _configSync.AddConfigEntry(configEntry);
			syncedConfigEntry.SynchronizedConfig = synchronizedConfig;

			return configEntry;
		}

		private void ConfigWatcher()
		{
			var fileSystemWatcher = _configWatcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath,
				configFileName)
			{
				SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject,
				EnableRaisingEvents = true,
				IncludeSubdirectories = true
			};
			fileSystemWatcher.Changed += this.OnConfigChanged;
			fileSystemWatcher.Created += this.OnConfigChanged;
			fileSystemWatcher.Renamed += this.OnConfigChanged;
		}
		

		private void OnConfigChanged(object sender, System.IO.FileSystemEventArgs e)
		{
			// An event can fire while the file is absent, such as after a rename away; then
			// nothing is reloaded.
			if (!File.Exists(configFileFullPath)) return;
			try
			{
				Utils.Logging.LogDebug(@"OnConfigChanged called..");
				// A failed reload is caught and logged instead of escaping the event handler.
				base.Config.Reload();
			}
			catch
			{
				Utils.Logging.LogError($"There was an issue loading your {configFileName}");
				Utils.Logging.LogError("Please check your config entries for spelling and format!");
			}
		}

		public void Awake()
		{
			//Configs stuff
			_serverConfigLocked = config("1- ServerSync", "Lock Configuration", Toggle.On,
				new ConfigDescription("If On, the configuration is locked and can be changed by server admins only."));
			_configSync.AddLockingConfigEntry<Toggle>(_serverConfigLocked);
			// Buff
			_buffedDifficulty = config("2- General", "Buff Difficulty", BuffedDifficulty.Normal,
				new ConfigDescription("Difficulty scaler.\nTakes effect on the new spawned monsters."), true);
			_baseDamageMultiplier = config("2- General", "Overall Damage Multiplier", 0.0999f,
				new ConfigDescription(
					"Overall damage multiplier relative to the buff difficulty.\nDon't set this too high if you don't want to get one shot by monsters",
					new AcceptableValueRange<float>(0.0001f, 1),
					new Functions.ConfigurationManagerAttributes {ShowRangeAsPercent = false}));

			Assembly assembly = Assembly.GetExecutingAssembly();
			// Runs after binding because the patches read these entries.
			_harmony.PatchAll(assembly);
			ConfigWatcher();
		}

		private void OnDestroy()
		{
			Config.Save();
			_harmony.UnpatchAll(_harmony.Id);
		}

		public enum Toggle
		{
			Off,
			On
		}
	}

	/// <summary>
	/// The character patches map these, in order, to difficulty numbers 1, 3, 4, 6 and 9.
	/// </summary>
	public enum BuffedDifficulty
	{
		Normal,
		Average,
		Extreme,
		Nightmare,
		Psychotic
	}
}
