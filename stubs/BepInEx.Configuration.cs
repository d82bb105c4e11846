// Working replacement for BepInEx.Configuration (BepInEx can't be had here): settings bound to a
// config file that it really reads and writes, in BepInEx's layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
	public class ConfigFile
	{
		private static readonly ManualLogSource logger = Logger.CreateLogSource("BepInEx");
		private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
		private readonly Dictionary<(string, string), string> unboundValues = new();

		public ConfigFile(string configPath, bool saveOnInit)
		{
			ConfigFilePath = configPath;
			if (File.Exists(configPath))
				Reload();
			else if (saveOnInit)
				Save();
		}

		public string ConfigFilePath { get; }

		/// <summary>Takes the value the file already holds for that key, if any, and saves the file.</summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
		{
			ConfigEntry<T> entry = new(new ConfigDefinition(section, key), defaultValue, configDescription);
			// Binding a key a second time replaces the entry here; BepInEx returns the entry
			// already bound for that key.
			entries[(section, key)] = entry;
			if (unboundValues.TryGetValue((section, key), out string value))
			{
				unboundValues.Remove((section, key));
				entry.SetSerializedValue(value);
			}
			Save();
			return entry;
		}

		/// <summary>Reads the file again; each bound entry whose value changed raises its SettingChanged.</summary>
		public void Reload()
		{
			string section = "";
			foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
			{
				string line = rawLine.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = line.Substring(1, line.Length - 2);
					continue;
				}
				int split = line.IndexOf('=');
				if (line.StartsWith("#") || split < 0)
					continue;
				(string, string) key = (section, line.Substring(0, split).Trim());
				string value = line.Substring(split + 1).Trim();
				if (entries.TryGetValue(key, out ConfigEntryBase entry))
					entry.SetSerializedValue(value);
				else
					unboundValues[key] = value;
			}
		}

		public void Save()
		{
			StringBuilder text = new();
			// Only bound entries are written, so a key held in unboundValues drops out of the file
			// until it is bound; BepInEx writes such orphaned entries back too, and adds type and
			// default-value lines under each description.
			foreach (IGrouping<string, ConfigEntryBase> section in entries.Values.GroupBy(entry => entry.Definition.Section))
			{
				text.AppendLine($"[{section.Key}]").AppendLine();
				foreach (ConfigEntryBase entry in section)
				{
					foreach (string line in entry.Description.Description.Split('\n'))
						text.AppendLine("## " + line);
					text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
				}
			}
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			File.WriteAllText(ConfigFilePath, text.ToString());
		}

		internal static void Warn(string message) => logger.LogWarning(message);
	}

	public class ConfigDefinition
	{
		public ConfigDefinition(string section, string key)
		{
			Section = section;
			Key = key;
		}

		public string Section { get; }
		public string Key { get; }
	}

	public class ConfigDescription
	{
		public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
		{
			Description = description;
			AcceptableValues = acceptableValues;
			Tags = tags;
		}

		public string Description { get; }
		public AcceptableValueBase AcceptableValues { get; }
		public object[] Tags { get; }
	}

	public abstract class AcceptableValueBase
	{
		public abstract object Clamp(object value);
	}

	public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
	{
		public AcceptableValueRange(T minValue, T maxValue)
		{
			MinValue = minValue;
			MaxValue = maxValue;
		}

		public T MinValue { get; }
		public T MaxValue { get; }

		public override object Clamp(object value)
		{
			if (MinValue.CompareTo(value) > 0)
				return MinValue;
			return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
		}
	}

	public abstract class ConfigEntryBase
	{
		protected ConfigEntryBase(ConfigDefinition definition, Type settingType, ConfigDescription description)
		{
			Definition = definition;
			SettingType = settingType;
			Description = description;
		}

		public ConfigDefinition Definition { get; }
		public Type SettingType { get; }
		public ConfigDescription Description { get; }
		public abstract object BoxedValue { get; set; }

		public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

		/// <summary>A value that doesn't parse as the setting's type is skipped with a warning.</summary>
		public void SetSerializedValue(string value)
		{
			try
			{
				BoxedValue = SettingType.IsEnum
					? Enum.Parse(SettingType, value, true)
					: Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
			}
			catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
			{
				ConfigFile.Warn($"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored: {value}");
			}
		}
	}

	public sealed class ConfigEntry<T> : ConfigEntryBase
	{
		private T typedValue;

		internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
			: base(definition, typeof(T), description) => Value = defaultValue;

		public event EventHandler SettingChanged;

		/// <summary>Clamped to the description's acceptable values; a change raises SettingChanged.</summary>
		public T Value
		{
			get => typedValue;
			set
			{
				if (Description.AcceptableValues != null)
					value = (T)Description.AcceptableValues.Clamp(value);
				if (EqualityComparer<T>.Default.Equals(typedValue, value))
					return;
				typedValue = value;
				// Only the entry's own event is raised; in BepInEx a change also raises the file's
				// SettingChanged and saves the file.
				SettingChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public override object BoxedValue
		{
			get => Value;
			set => Value = (T)value;
		}
	}
}
