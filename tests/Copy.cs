/*
 * Starts the game as its own dotnet process and drives it by writing console commands to its
 * input. A background reader appends each printed line to a shared buffer under a lock. Show
 * clears that buffer after the setup commands are sent, then waits for the blank line that ends
 * the `show` output. Host and Join chain menu clicks through Show.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One copy of the game started as the README says, driven through its console.</summary>
public sealed class Copy : IDisposable
{
    /// <summary>
    /// Shared by every copy this test process starts and by RoundTests, so session files land in
    /// one directory that tests can inspect.
    /// </summary>
    public static readonly string Sessions = Path.Combine(Path.GetTempPath(), "game-tests-" + Environment.ProcessId);
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public Copy()
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        info.Environment["FUSION_SESSION_DIR"] = Sessions;
        process = Process.Start(info);
        // The handler runs off the test thread, so the buffer is only read or written under this
        // lock.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(params string[] lines)
    {
        foreach (string line in lines)
            process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>Runs the commands, then prints PATH and returns what `show` printed.</summary>
    public string Show(string path, params string[] commands)
    {
        Send(commands);
        lock (output) output.Clear();
        Send("show " + path);
        string[] lines = WaitFor("\n\n", 20).Split("\n\n")[0].Split('\n');
        // Cuts at the first blank line, then starts from the last unindented line. Leftover output
        // from earlier commands is dropped, and only the shown object and its indented children
        // remain.
        return string.Join("\n", lines.Skip(Array.FindLastIndex(lines, l => !l.StartsWith(' '))));
    }

    public string WaitFor(string text, int seconds = 10)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(20))
        {
            if (Output.Contains(text))
                return Output;
        }
        throw new TimeoutException($"no \"{text}\" in:\n{Output}");
    }

    /// <summary>
    /// False on a timeout as well as on a non-zero exit code.
    /// </summary>
    public bool Exited(int seconds) => process.WaitForExit(seconds * 1000) && process.ExitCode == 0;

    /// <summary>Creates a room and continues to its lobby; returns the room code.</summary>
    public string Host()
    {
        string lobby = Show("roomIDText", "click PageMain/CreateRoom", "wait 0.3", "click Continue", "wait 0.2");
        // The code is the six characters after the first text=" in the lobby output.
        return lobby.Substring(lobby.IndexOf("text=\"") + 6, 6);
    }

    /// <summary>Joins the room and returns the pages shown then.</summary>
    public string Join(string code) => Show("Pages", "click PageMain/JoinRoom", $"type {code}", "click PageJoin/JoinRoom", "wait 0.5", "click Continue", "wait 0.3");

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
    }
}
