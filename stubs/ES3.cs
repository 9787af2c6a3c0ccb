/*
 * STAND-IN for Easy Save 3 (ES3). It cannot be had here, so this is a plain replacement with only the
 * calls the plug-in and the game stand-in make. Each save file is a real text file in the folder that
 * Application.persistentDataPath names, one "key<TAB>value" line a key, values in invariant form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class ES3
{
    private static string PathOf(string file) => Path.Combine(Application.persistentDataPath, file);

    private static Dictionary<string, string> Read(string file)
    {
        var keys = new Dictionary<string, string>();
        if (!File.Exists(PathOf(file))) return keys;
        foreach (string line in File.ReadAllLines(PathOf(file)))
        {
            int tab = line.IndexOf('\t');
            if (tab > 0) keys[line.Substring(0, tab)] = line.Substring(tab + 1);
        }
        return keys;
    }

    private static void Write(string file, Dictionary<string, string> keys)
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllLines(PathOf(file), keys.Select(k => k.Key + "\t" + k.Value));
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        Write(filePath, keys);
    }

    // A missing file or key gives the default; a value that does not convert throws, as ES3 does.
    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        if (!Read(filePath).TryGetValue(key, out string? text)) return defaultValue;
        return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public static void DeleteKey(string key, string filePath)
    {
        var keys = Read(filePath);
        if (keys.Remove(key)) Write(filePath, keys);
    }

    public static string[] GetFiles() =>
        Directory.Exists(Application.persistentDataPath)
            ? Directory.GetFiles(Application.persistentDataPath).Select(Path.GetFileName).ToArray()
            : Array.Empty<string>();

    public static bool FileExists(string filePath) => File.Exists(PathOf(filePath));

    public static DateTime GetTimestamp(string filePath) => File.GetLastWriteTimeUtc(PathOf(filePath));
}
