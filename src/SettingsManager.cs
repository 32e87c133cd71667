using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using UnityEngine;

/// <summary>
/// Player settings saved between sessions in settings.json under Application.persistentDataPath. Values are kept as
/// invariant-culture text, read once into memory (again if the data path changes) and written back on every change.
/// </summary>
public static class SettingsManager
{
    private static Dictionary<string, string> values;
    private static string loadedPath;

    private static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

    private static Dictionary<string, string> Values
    {
        get
        {
            if (values != null && loadedPath == FilePath) return values;
            loadedPath = FilePath;
            values = new Dictionary<string, string>();
            try
            {
                if (File.Exists(loadedPath))
                    values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(loadedPath)) ?? values;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException)
            {
                Debug.LogWarning($"Settings not read from {loadedPath}: {e.Message}");
            }
            return values;
        }
    }

    /// <summary>The saved value, or defaultValue when the key is unset or does not read as a T.</summary>
    public static T Get<T>(string key, T defaultValue = default)
    {
        if (!Values.TryGetValue(key, out var text)) return defaultValue;
        try
        {
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
        {
            return defaultValue;
        }
    }

    public static void Set<T>(string key, T value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (Values.TryGetValue(key, out var old) && old == text) return;
        values[key] = text;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(loadedPath));
            File.WriteAllText(loadedPath, JsonSerializer.Serialize(values));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning($"Settings not saved to {loadedPath}: {e.Message}");
        }
    }
}
