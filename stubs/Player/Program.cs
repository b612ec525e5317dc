// Stand-in for the Unity engine's player program: loads the game, runs its frames and takes
// typed commands on standard input in place of a window, mouse and keyboard.
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-screen-width" && int.TryParse(args[i + 1], out int w) && w > 0) Screen.width = w;
            if (args[i] == "-screen-height" && int.TryParse(args[i + 1], out int h) && h > 0) Screen.height = h;
        }
        // The pointer rests at the middle of the screen until a command moves it.
        Input.Move(new Vector2(Screen.width / 2, Screen.height / 2));
        EngineLoop.Boot(Assembly.Load("Brickwork"));
        Frame();
        string line;
        // The player keeps running only while standard input stays open; at end of input it quits
        // with code 0, where Unity's player runs until its window is closed or the game quits.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            try { if (!Apply(line)) Console.WriteLine("player: cannot understand: " + line); }
            catch (FormatException) { Console.WriteLine("player: bad number in: " + line); }
        }
        EngineLoop.Quit(0);
    }

    static void Frame()
    {
        EngineLoop.Frame();
        Input.EndFrame();
    }

    static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

    static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    static bool Apply(string line)
    {
        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (command)
        {
            case "frames" when words.Length == 1: Frames((int)Number(words[0])); return true;
            // A second is counted as a fixed 60 frames here, so "seconds 0.5" runs 30 frames at
            // once, unlike Unity's player, where frames follow real elapsed time.
            case "seconds" when words.Length == 1: Frames((int)Math.Round(Number(words[0]) * 60)); return true;
            case "screen" when words.Length == 0: PrintScreen(); return true;
            case "click" when rest.Length > 0:
                if (!PointAt(rest)) return true;
                Input.Press(0); Frame(); Input.Release(0); Frame();
                return true;
            case "hold" when words.Length >= 2:
                int last = rest.LastIndexOf(' ');
                float seconds = Number(rest.Substring(last + 1));
                if (!PointAt(rest.Substring(0, last).Trim())) return true;
                Input.Press(0); Frames(Math.Max(1, (int)Math.Round(seconds * 60))); Input.Release(0); Frame();
                return true;
            case "mouse" when words.Length == 2: Input.Move(new Vector2(Number(words[0]), Number(words[1]))); Frame(); return true;
            case "down" when words.Length == 1 && Button(words[0], out int pressed): Input.Press(pressed); Frame(); return true;
            case "up" when words.Length == 1 && Button(words[0], out int released): Input.Release(released); Frame(); return true;
            case "scroll" when words.Length == 1: Input.Scroll(Number(words[0])); Frame(); return true;
            case "key" when words.Length == 1 && Key(words[0], out KeyCode tapped): Input.KeyDown(tapped); Frame(); Input.KeyUp(tapped); Frame(); return true;
            case "keydown" when words.Length == 1 && Key(words[0], out KeyCode down): Input.KeyDown(down); Frame(); return true;
            case "keyup" when words.Length == 1 && Key(words[0], out KeyCode up): Input.KeyUp(up); Frame(); return true;
            case "type" when rest.Length > 0: Input.Type(rest); Frame(); return true;
            default: return false;
        }
    }

    static bool Button(string word, out int button) => int.TryParse(word, out button) && button >= 0 && button < 3;

    static bool Key(string word, out KeyCode key)
    {
        key = KeyCode.None;
        return char.IsLetter(word[0]) && Enum.TryParse(word, true, out key) && Enum.IsDefined(key);
    }

    // Moves the pointer to the centre of the first control of the last frame whose text holds
    // text (one whose text is exactly that first).
    static bool PointAt(string text)
    {
        GuiLoop.Drawn found = GuiLoop.Last.Find(d => d.text == text) ?? GuiLoop.Last.Find(d => d.text.Contains(text, StringComparison.Ordinal));
        if (found == null) { Console.WriteLine("player: no control with text \"" + text + "\""); return false; }
        Input.Move(found.rect.center);
        return true;
    }

    static void PrintScreen()
    {
        Console.WriteLine("--- screen " + Screen.width + "x" + Screen.height + ": " + GuiLoop.Last.Count + " controls ---");
        foreach (GuiLoop.Drawn d in GuiLoop.Last)
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" {2:F0} {3:F0} {4:F0} {5:F0}{6}", d.kind,
                d.text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n"), d.rect.x, d.rect.y, d.rect.width, d.rect.height, d.flags));
        Console.WriteLine("--- end screen ---");
    }
}
