using System;
using System.Linq;

/// <summary>
/// The server's command line: its flags and the settings file to use.
/// </summary>
internal sealed class GameArguments
{
    /// <summary>The settings file used when none is named with -config.</summary>
    public const string DEFAULT_CONFIG_FILE = "ServerSettings.json";

    private readonly string[] arguments;

    public GameArguments(string[] arguments)
    {
        this.arguments = arguments;
    }

    private bool Has(params string[] flags)
    {
        return arguments.Any(a => flags.Contains(a, StringComparer.OrdinalIgnoreCase));
    }

    public bool IsHelpRequested() => Has("-h", "-help");

    public bool IsDedicated() => Has("-dedicated");

    public bool IsHeadless() => Has("-headless");

    public bool IsNoMusic() => Has("-nomusic");

    public bool IsNoSound() => Has("-nosound");

    public bool IsProfile() => Has("-profile");

    public bool IsFullscreen() => Has("-fullscreen");

    public bool IsBenchmark() => Has("-benchmark");

    /// <summary>The path after -config, else the default settings file.</summary>
    public string GetConfigFile()
    {
        int index = Array.FindIndex(arguments, a => string.Equals(a, "-config", StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : DEFAULT_CONFIG_FILE;
    }
}
