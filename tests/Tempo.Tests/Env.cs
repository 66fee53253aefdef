using System.Reflection;
using Tempo.Services;

namespace Tempo.Tests;

/// <summary>The Essentials stand-ins with a data folder of the tests' own, emptied before each test.</summary>
static class Env
{
    static string? _data;

    public static string Reset()
    {
        if (_data is null)
        {
            _data = Directory.CreateTempSubdirectory("tempo-rules-").FullName;
            Stubs.Essentials.Install(_data);
            L.Init("en");
        }
        SaveQueue.Flush();
        Preferences.Default.Clear();
        foreach (var f in Directory.GetFiles(_data)) File.Delete(f);
        foreach (var store in new[] { typeof(WorkoutLibrary), typeof(HistoryStore) })
            store.GetField("_items", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
        return _data;
    }
}
