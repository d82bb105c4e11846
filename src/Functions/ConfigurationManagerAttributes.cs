using JetBrains.Annotations;

namespace BuffedMonsters.Functions;

/// <summary>
///     Metadata about a setting, shared between the instance of the config and the defining plugin.
/// </summary>
public class ConfigurationManagerAttributes
{
    /// <summary>
    /// Null leaves the percentage display choice to whatever reads this setting.
    /// </summary>
    [UsedImplicitly] public bool? ShowRangeAsPercent;
}
