// Stand-in for Microsoft XNA Framework (Microsoft.Xna.Framework): the game loop of a server
// without graphics. Tick measures the elapsed time and calls Update; Draw is never called.
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework.Content;

namespace Microsoft.Xna.Framework
{
    public class GameTime
    {
        public GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime)
        {
            TotalGameTime = totalGameTime;
            ElapsedGameTime = elapsedGameTime;
        }

        public TimeSpan TotalGameTime { get; }
        public TimeSpan ElapsedGameTime { get; }
    }

    public class Game
    {
        private readonly Stopwatch clock = new Stopwatch();
        private TimeSpan lastTick;

        public ContentManager Content { get; } = new ContentManager();

        protected virtual void Initialize() { }
        protected virtual void LoadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }

        public void Tick()
        {
            if (!clock.IsRunning) clock.Start();
            TimeSpan now = clock.Elapsed;
            Update(new GameTime(now, now - lastTick));
            lastTick = now;
        }
    }
}

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager
    {
        public string RootDirectory { get; set; } = "Content";
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>Implemented by whatever owns the graphics device; a server has none.</summary>
    public interface IGraphicsDeviceManager { }
}
