// Stand-in for XEL, the game's engine library: its statics (delta time, measured updates per
// second, GUI), the GUI controls with their events and the ControlSelector paths that find them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using XEL.GUI;
using XEL.Input;
using XEL.IO;

namespace XEL
{
    public static class Xel
    {
        public static AssetManager Assets { get; private set; }
        public static GUIManager GUI { get; set; }

        /// <summary>Seconds elapsed in the current update.</summary>
        public static float DeltaTime;

        public static float UpdatesPerSecondFloat => FrameCounter.UpdatesPerSecondFloat;

        public static void Initialize(Game game, IGraphicsDeviceManager graphics, InputManager input, AssetManager assets)
        {
            Assets = assets;
        }

        public static void Update(GameTime gameTime)
        {
            DeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        }
    }

    /// <summary>Graphics manager of a game that draws nothing.</summary>
    public class FakeGraphicsManager : IGraphicsDeviceManager
    {
        public FakeGraphicsManager(Game game) { }
    }

    /// <summary>Counts updates and measures how many happen each second.</summary>
    public static class FrameCounter
    {
        private static readonly Stopwatch window = Stopwatch.StartNew();
        private static int updates;

        public static float UpdatesPerSecondFloat { get; private set; }
        public static int UpdatesPerSecond => (int)Math.Round(UpdatesPerSecondFloat);

        public static void Update()
        {
            updates++;
            if (window.Elapsed.TotalSeconds >= 1)
            {
                UpdatesPerSecondFloat = (float)(updates / window.Elapsed.TotalSeconds);
                updates = 0;
                window.Restart();
            }
        }
    }

    /// <summary>Actions scheduled to run later; nothing schedules one on the server.</summary>
    public static class TimedActions
    {
        public static void Update() { }
    }

    public static class ExceptionHandler
    {
        public static void InstallExceptionHandler()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Console.Error.WriteLine(e.ExceptionObject);
        }

        public static void InstallExceptionLog()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                File.AppendAllText("exceptions.log", DateTime.Now + " " + e.ExceptionObject + Environment.NewLine);
        }
    }
}

namespace XEL.IO
{
    public class AssetManager
    {
        public AssetManager(ContentManager content)
        {
            Content = content;
        }

        public ContentManager Content { get; }
    }
}

namespace XEL.Input
{
    /// <summary>Keyboard and mouse input; a server reads none.</summary>
    public class InputManager { }
}

namespace XEL.GUI
{
    public class GUIManager
    {
        public Control Screen { get; set; }
        public bool ShowPerformance { get; set; }

        public void Update(float deltaTime) { }
    }

    /// <summary>Named event handlers of a control.</summary>
    public class ControlEvents
    {
        private readonly Dictionary<string, Action<Control>> handlers = new Dictionary<string, Action<Control>>();

        public void Add(string name, Action<Control> handler)
        {
            handlers[name] = handler;
        }

        public void Invoke(string name, Control control)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(control);
        }
    }

    public class Control
    {
        public string Name { get; set; }
        public string Group { get; set; }
        public List<Control> Children { get; } = new List<Control>();
        public ControlEvents Events { get; } = new ControlEvents();

        public override string ToString() => Name;
    }

    /// <summary>
    /// A path such as ROOT1->SCREEN:NAME(x)->BUTTON:GROUP(y): each segment after the root picks the
    /// first control at or below the current one whose name (or group) is the argument.
    /// </summary>
    public class ControlSelector
    {
        private readonly Match[] segments;

        private ControlSelector(Match[] segments)
        {
            this.segments = segments;
        }

        public static ControlSelector Parse(string path)
        {
            string[] parts = path.Split(new[] { "->" }, StringSplitOptions.None);
            var segments = new Match[parts.Length - 1];
            for (int i = 1; i < parts.Length; i++)
            {
                segments[i - 1] = Regex.Match(parts[i], @"^\w+:(\w+)\(([^()]*)\)$");
                if (!segments[i - 1].Success)
                    throw new FormatException("Malformed selector segment " + parts[i]);
            }
            return new ControlSelector(segments);
        }

        public Control Get(Control root)
        {
            Control current = root ?? throw new ArgumentNullException(nameof(root));
            foreach (Match segment in segments)
            {
                string function = segment.Groups[1].Value, argument = segment.Groups[2].Value;
                current = Find(current, function == "GROUP" ? (Func<Control, string>)(c => c.Group) : c => c.Name, argument)
                    ?? throw new InvalidOperationException("No control matches " + segment.Value);
            }
            return current;
        }

        private static Control Find(Control control, Func<Control, string> key, string value)
        {
            if (key(control) == value) return control;
            foreach (Control child in control.Children)
            {
                Control found = Find(child, key, value);
                if (found != null) return found;
            }
            return null;
        }
    }
}

namespace XEL.GUI.Controls
{
    public class Button : Control
    {
        public const string ACCEPT_BUTTON_GROUP = "AcceptButton";
    }
}
