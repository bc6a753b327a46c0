/*
 * Defines the application's name and where its per-user files live. Each path property is rebuilt
 * on every read from the user's ApplicationData folder, and nothing here creates the directories.
 */
using System;
using System.IO;

namespace VelraNo.Core;

public static class AppConstants
{
    public const string AppName = "VelraNo";
    public const string CompanyFolder = "VelraNo";

    /// <summary>
    /// The other paths sit under this folder, so changing CompanyFolder moves all of them.
    /// </summary>
    public static string AppDataFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            CompanyFolder);

    public static string ConfigFile => Path.Combine(AppDataFolder, "settings.json");
    public static string CacheFolder => Path.Combine(AppDataFolder, "Cache");
    public static string VoiceTracksFolder => Path.Combine(AppDataFolder, "VoiceTracks");
    public static string MusicLibraryFolder => Path.Combine(AppDataFolder, "MusicLibrary");
    public static string ArtworkFolder => Path.Combine(AppDataFolder, "Artwork");
    public static string LogsFolder => Path.Combine(AppDataFolder, "Logs");

    public static string DefaultApiBaseUrl => "https://studio-service.example/api";

    /// <summary>
    /// Falls back to 0.1.0 when the assembly name has no version.
    /// </summary>
    public static Version Version => System.Reflection.Assembly.GetExecutingAssembly()
        .GetName().Version ?? new Version(0, 1, 0);
}
