/*
 * A string-to-string map kept in memory and saved as one JSON file, state.json, by default in a
 * ValsaRix folder under local application data. Reads come from memory, and every set or remove
 * rewrites the whole file while holding the lock. Typed values are stored as JSON text inside the
 * string values.
 */
using System.Text.Json;

namespace ValsaRix.Persistence;

public sealed class LocalStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private Dictionary<string,string> _data = new();

    public LocalStore(string? folder = null)
    {
        var dir = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaRix");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "state.json");
        Load();
    }
    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var raw = File.ReadAllText(_path);
            _data = JsonSerializer.Deserialize<Dictionary<string,string>>(raw) ?? new();
        }
        catch { _data = new(); }
    }
    private void Flush()
    {
        // Write errors are swallowed, so memory stays updated while the file may lag behind.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(_data)); } catch { }
    }
    public string? GetString(string key) { lock(_lock) return _data.TryGetValue(key, out var v) ? v : null; }
    public void SetString(string key, string value) { lock(_lock) { _data[key] = value; Flush(); } }
    /// <summary>
    /// A missing key, blank text or JSON that won't deserialize all return default(T).
    /// </summary>
    public T? GetJson<T>(string key) { var raw = GetString(key); if (string.IsNullOrWhiteSpace(raw)) return default; try { return JsonSerializer.Deserialize<T>(raw); } catch { return default; } }
    public void SetJson<T>(string key, T value) => SetString(key, JsonSerializer.Serialize(value));
    public void Remove(string key) { lock(_lock) { _data.Remove(key); Flush(); } }
}
