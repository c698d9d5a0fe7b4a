using System;
using System.IO;
using System.Text.Json;

namespace AssemblySuite.Elevator.Common;

/// <summary>
/// Keeps one settings object as JSON in a file.
/// </summary>
public abstract class SettingsPersistenceBase<T> where T : class
{
    private readonly string filePath;

    protected SettingsPersistenceBase(string filePath)
    {
        this.filePath = filePath;
    }

    protected abstract T Default();

    /// <summary>
    /// Null when the file is missing or can't be read.
    /// </summary>
    public T? Load()
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(filePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public T LoadOrDefault()
    {
        return Load() ?? Default();
    }

    public void Save(T settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(settings));
    }
}
