// Stand-in for BepInEx's logging: a named log source writing to the console and LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging;

public class ManualLogSource
{
    // Sources may log from worker threads; the file is appended one line at a time.
    private static readonly object FileLock = new object();

    public string SourceName { get; }

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    private void Log(string level, object data)
    {
        var line = $"[{level,-7}:{SourceName}] {data}";
        Console.Out.WriteLine(line);
        // Before the loader has set the paths there is no log file yet, only the console.
        if (Paths.BepInExRootPath == null) return;
        lock (FileLock) File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
    }
}
