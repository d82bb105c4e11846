// Stand-in for BepInEx, the game's mod loader, which can't be had here: the plug-in attribute, the
// plug-in base class with its config file, the folders, the threading helper and the log sources.
// Its configuration, which does real work, has a working replacement in BepInEx.Configuration.cs.
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

		public string GUID { get; }
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
		}

		public ConfigFile Config { get; }
	}

	public static class Paths
	{
		/// <summary>BepInEx/config under the folder the game was started from.</summary>
		public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
	}

	public static class ThreadingHelper
	{
		public static ISynchronizeInvoke SynchronizingObject { get; } = new InPlace();

		/// <summary>Runs each call at once, on the thread that makes it.</summary>
		private class InPlace : ISynchronizeInvoke
		{
			public bool InvokeRequired => false;

			public IAsyncResult BeginInvoke(Delegate method, object[] args) => Task.FromResult(Invoke(method, args));

			public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

			public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
		}
	}
}

namespace BepInEx.Logging
{
	public enum LogLevel
	{
		Error,
		Warning,
		Info,
		Debug
	}

	public class ManualLogSource
	{
		public ManualLogSource(string sourceName) => SourceName = sourceName;

		public string SourceName { get; }

		public void Log(LogLevel level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");

		public void LogDebug(object data) => Log(LogLevel.Debug, data);

		public void LogInfo(object data) => Log(LogLevel.Info, data);

		public void LogWarning(object data) => Log(LogLevel.Warning, data);

		public void LogError(object data) => Log(LogLevel.Error, data);
	}

	public static class Logger
	{
		public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
	}
}
