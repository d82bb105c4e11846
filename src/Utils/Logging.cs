/*
 * Thin static wrappers that send debug, info, warning and error messages to the plugin's single
 * BepInEx log source.
 */
using BepInEx.Logging;

namespace BuffedMonsters.Utils
{
	public abstract class Logging
	{
		public static void LogDebug(string debug)
		{
			Plugin.BMLogger.LogDebug(debug);
		}
		
		public static void LogInfo(string info)
		{
			Plugin.BMLogger.LogInfo(info);
		}
	
		public static void LogWarning(string warning)
		{
			Plugin.BMLogger.LogWarning(warning);
		}
        
		public static void LogError(string error)
		{
			Plugin.BMLogger.LogError(error);
		}	
	}
}
