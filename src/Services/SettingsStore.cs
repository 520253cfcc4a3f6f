/*
 * Reads and writes AppSettings as indented JSON at one file path, by default settings.json in an
 * RgbLedStripController folder under the user's application-data folder.
 */
using System.IO;
using System.Text.Json;
using RgbLedStripController.Core;

namespace RgbLedStripController.Services;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private readonly string _filePath;

    public SettingsStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RgbLedStripController",
            "settings.json"))
    {
    }

    public SettingsStore(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// A missing or unreadable file gives the first-run defaults, so a damaged file never stops
    /// the program from starting.
    /// </summary>
    public async Task<AppSettings> LoadAsync()
    {
        try
        {
            await using var stream = File.OpenRead(_filePath);
            // A file holding a JSON null also gives the defaults.
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        // Creates the folder on every save, so the first save works before the folder exists;
        // GetFullPath lets a bare file name resolve against the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        // File.Create truncates an existing file, so the whole settings object is rewritten each
        // time.
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions);
    }
}
