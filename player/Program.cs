// The start: plays Unity's part for the game. It points Resources and the data folder at their places, builds the scene
// that Unity would load first, runs the frames and maps typed lines on standard input to the player's input.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Forge.Player
{
    public static class Program
    {
        static bool _worldPress;
        const string Help = "commands: click <path> | down <path> | drag <path> | up <path> | key <KeyCode> | pad <button> | type <text> | wait <seconds> | screen | help | quit";

        public static int Main(string[] args)
        {
            int seed = 0;
            string scene = Scenes.First;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--seed") seed = int.Parse(args[i + 1]);
                if (args[i] == "--scene") scene = args[i + 1];
            }
            Start(seed, Environment.GetEnvironmentVariable("FORGE_DATA") ?? Path.Combine(Directory.GetCurrentDirectory(), "data"));
            Engine.LoadScene(scene);
            Engine.RunSeconds(1f); // the scene's own start-up (e.g. GameLoopManager's Invoke) before the first command
            Console.WriteLine(Help);
            string line;
            while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
                if (!Execute(line)) break;
            if (!Engine.QuitRequested) Application.Quit(); // `quit` or the end of input closes the game, as Unity does (Application.quitting)
            return 0;
        }

        /// <summary>Points the stand-in at the game's data and this run's save folder; used by the tests too.</summary>
        public static void Start(int seed, string dataPath)
        {
            Engine.ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
            Engine.DataPath = dataPath;
            Engine.SceneBuilder = Scenes.Build;
            Engine.Reset(seed);
        }

        /// <summary>Runs one typed command; false on quit.</summary>
        public static bool Execute(string line)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            Console.WriteLine("> " + line.Trim());
            switch (parts[0].ToLowerInvariant())
            {
                case "quit": case "exit": return false;
                case "help": Console.WriteLine(Help); break;
                case "wait":
                    if (float.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds)) Engine.RunSeconds(seconds);
                    else Console.WriteLine("not a number of seconds: " + arg);
                    break;
                case "key":
                    if (Enum.TryParse(arg, true, out KeyCode key)) { Engine.PressKey(key); Engine.Step(2); }
                    else Console.WriteLine("unknown key: " + arg);
                    break;
                case "pad":
                    // a gamepad button pressed for one frame (buttonSouth, buttonEast, start, dpad/up, leftShoulder, ...)
                    try { UnityEngine.InputSystem.StandInGamepad.Press(arg); Engine.Step(2); }
                    catch (ArgumentException e) { Console.WriteLine(e.Message); }
                    break;
                case "type": Engine.TypeText(arg); Engine.Step(2); break;
                case "click": case "down": case "drag": case "up":
                {
                    var go = Engine.FindByPath(arg, false);
                    if (go == null) { Console.WriteLine("no active object at: " + arg); break; }
                    bool handled = parts[0] == "click" ? Engine.Click(go) : parts[0] == "down" ? Engine.PointerDown(go) : parts[0] == "drag" ? Engine.PointerDrag(go) : Engine.PointerUp(go);
                    // a press on a world object (a unit on a bench slot) is read by the game's own pointer polling, not by UI handlers
                    if (parts[0] == "down" || parts[0] == "click") _worldPress = !(go.transform is RectTransform);
                    if (!handled && !_worldPress) Console.WriteLine("nothing took the " + parts[0] + " on " + arg);
                    Engine.Step(2);
                    break;
                }
                case "screen": Console.Write(ScreenText.Describe()); break;
                default: Console.WriteLine("unknown command. " + Help); break;
            }
            return !Engine.QuitRequested;
        }
    }
}
