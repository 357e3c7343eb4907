/*
 * Wraps a level chosen for rotation together with its own copy of game rules. An entry comes
 * either from a level name looked up in the level cache, or directly from a loadable file, which
 * is loaded so its rules can be copied.
 */
using System;
using System.Linq;
using Yargis;

namespace YargisServer
{
    /// <summary>
    /// Wrapper for a Loadable Level that is currently in Level Rotation.
    /// </summary>
    public sealed class LevelRotationEntry
    {
        static LevelCache cache = null;

        public static LevelCache LevelCache
        {
            // Prefers an explicitly assigned cache, falls back to the running game's multiplayer
            // level list, and throws when neither exists.
            get
            {
                if (cache != null)
                    return cache;

                if (Global.Game != null && Global.Game.MultiplayerLevelList != null)
                    return Global.Game.MultiplayerLevelList;

                throw new InvalidOperationException("Failed to look up a valid Level Cache!");
            }
            set
            {
                cache = value;
            }
        }

        public static LevelRotationEntry FromLevelName(string name)
        {
            // Matches on exact display name; the first match wins, and no match yields null.
            var file = LevelCache.Levels.FirstOrDefault(x => x.DisplayName == name);

            if (file == null)
                return null;

            return FromLoadableFile(file);
        }

        public static LevelRotationEntry FromLoadableFile(LoadableFile file)
        {
            // Cached files are copied into a plain LoadableFile before use.
            if (file is CachedLoadableFile)
                file = new LoadableFile(file);

            var entry = new LevelRotationEntry(file);
            var level = Yargis.Level.Load(file);
            //don't use the level rules... they're whatever was last set.
            entry.Rules = new GameRules(level.Rules);
            return entry;
        }

        public LevelRotationEntry() { }

        public LevelRotationEntry(LoadableLevel level)
        {
            this.Level = level;
        }

        public LoadableLevel Level;
        public GameRules Rules;
    }
}
