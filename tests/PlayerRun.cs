using System;
using System.Diagnostics;
using System.IO;

namespace Brickwork.Tests
{
    // Runs the game in the stand-in player in a fresh folder (HOME pointed there), with typed
    // commands on standard input, as a player would.
    public sealed class PlayerRun
    {
        public readonly string Folder;
        public string Output = "";
        public int ExitCode;

        public PlayerRun()
        {
            Folder = Path.Combine(Path.GetTempPath(), "brickwork-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
        }

        public PlayerRun Run(string commands, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") {
                WorkingDirectory = Folder, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            start.Environment["HOME"] = Folder;
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(commands.Replace("\r", ""));
            process.StandardInput.Close();
            if (!process.WaitForExit(15 * 60 * 1000)) { process.Kill(true); throw new TimeoutException("player still running"); }
            Output = output.Result + error.Result;
            ExitCode = process.ExitCode;
            return this;
        }

        // What each `screen` command printed, in order.
        public string[] Screens => Output.Split("--- screen ")[1..];

        public string File(string name) => System.IO.File.ReadAllText(Path.Combine(Folder, name));

        // The save folder the stand-in uses for Application.persistentDataPath.
        public string DataFile(string name)
        {
            foreach (string path in Directory.GetFiles(Folder, name, SearchOption.AllDirectories)) return path;
            return null;
        }
    }
}
