// Stand-in for BepInEx's log: one console line a message, with its level and source.
using System;

namespace BepInEx.Logging;

public class ManualLogSource
{
    private readonly string _sourceName;

    public ManualLogSource(string sourceName) => _sourceName = sourceName;

    public void LogInfo(object data) => Log("Info", data);

    public void LogDebug(object data) => Log("Debug", data);

    public void LogWarning(object data) => Log("Warning", data);

    private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName,12}] {data}");
}
