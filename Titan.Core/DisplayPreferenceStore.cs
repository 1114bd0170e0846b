using System.Text.Json;

namespace Titan.Core;

/// <summary>TextSize is a percentage; 120 is the larger text, anything else the normal size.</summary>
public sealed record DisplayPreferences(bool Compact, int TextSize);

/// <summary>Keeps the display preferences as JSON in display-preferences.json in its folder.</summary>
public sealed class DisplayPreferenceStore(string folder) : IDisplayPreferences
{
    private string FilePath => Path.Combine(folder, "display-preferences.json");

    public async Task<DisplayPreferences?> LoadAsync()
    {
        if (!File.Exists(FilePath)) return null;
        await using var stream = File.OpenRead(FilePath);
        // Unreadable content, a literal null included, is a failure the caller reports.
        return await JsonSerializer.DeserializeAsync<DisplayPreferences>(stream) ?? throw new InvalidDataException();
    }

    public async Task SaveAsync(DisplayPreferences preferences)
    {
        Directory.CreateDirectory(folder);
        var temporary = FilePath + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(preferences));
        File.Move(temporary, FilePath, true);
    }
}
