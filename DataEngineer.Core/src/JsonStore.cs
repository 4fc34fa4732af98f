/*
 * Reads and writes JSON files with shared options, namely indented output and case-insensitive
 * property names. Save writes to a sibling .tmp file and then moves it over the target, so the
 * target is replaced in a single move rather than written piece by piece.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DataEngineer.Core;

public static class JsonStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// When the file is missing, a factory value is created, saved and returned, and an exception
    /// from that save reaches the caller. A read or parse error, or JSON null, returns a factory
    /// value without writing anything.
    /// </summary>
    public static T Load<T>(string path, Func<T> factory) where T : class
    {
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var v = JsonSerializer.Deserialize<T>(json, Options);
                return v ?? factory();
            }
        }
        catch
        {
            return factory();
        }

        var value = factory();
        Save(path, value);
        return value;
    }

    public static void Save<T>(string path, T value)
    {
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(value, Options);
        var tmp = Path.Combine(dir, Path.GetFileName(path) + ".tmp");
        File.WriteAllText(tmp, json);
        try
        {
            // Attributes are reset on an existing target so that a read-only file does not block
            // the overwriting move.
            if (File.Exists(path))
                File.SetAttributes(path, FileAttributes.Normal);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // On a failed move, the temp file is deleted on a best-effort basis and the original
            // exception is rethrown.
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch
            {
                // ignore
            }

            throw;
        }
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
