using System;
using System.IO;
using System.Threading;
using UnityEngine;

namespace BraleMex
{
    // Read/write the match save together with the small backup. Nobody can say, if
    // the file is damaged, "well, there is no save file, it will make a new one".
    // If there is not a readable save, do not quit in silence; make the player decide.
    public class SaveLoadResult
    {
        /// <summary>
        /// Null when neither the main file nor the backup passed the world check on any attempt.
        /// </summary>
        public MatchState state;
        /// <summary>
        /// True only when the main file failed and the state came from the .bak copy.
        /// </summary>
        public bool recovered;
        /// <summary>
        /// Lets the caller tell "no save yet" from "save present but unreadable" when state is
        /// null.
        /// </summary>
        public bool filesExist;
    }

    public static class WorldSave
    {
        // A file that cannot be read is the same as a file that does not exist.
        static MatchState ReadValid(string path, WorldMap map)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var state = JsonUtility.FromJson<MatchState>(File.ReadAllText(path));
                // Restore throws on a state the map rejects, so a file that parses but does not
                // fit the map counts as unreadable.
                new WorldModel(map).Restore(state);   // the world check checks the map and formats
                return state;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Check the main file first, then the .bak. Retry a little for temp/backup replacement.
        public static SaveLoadResult Load(string path, WorldMap map)
        {
            var result = new SaveLoadResult();
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // Sticky across attempts, so a file seen once still counts even if a replacement
                // moves it away before a later pass.
                result.filesExist = result.filesExist
                    || File.Exists(path) || File.Exists(path + ".bak") || File.Exists(path + ".tmp");
                result.state = ReadValid(path, map);
                if (result.state != null) return result;
                result.state = ReadValid(path + ".bak", map);
                if (result.state != null)
                {
                    result.recovered = true;
                    return result;
                }
                // Five passes with four 15 ms pauses, about 60 ms of waiting at most; no sleep
                // after the last pass.
                if (attempt < 4) Thread.Sleep(15);
            }
            return result;
        }

        // Damaged, but preserved for investigation. Only copy the damaged file; do not partially load it.
        static void PreserveDamaged(string path)
        {
            // UTC stamp plus a fresh GUID keeps names unique, so copies made within the same
            // second never collide.
            File.Copy(path, path + ".damaged-" + DateTime.UtcNow
                .ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".json");
        }

        // If there is a valid file already, replace the backup with that copy first. If the file was
        // damaged, only back up the files that were already damaged and are still unchanged.
        public static void Write(string path, WorldMap map, MatchState state)
        {
            var json = JsonUtility.ToJson(state, true);
            // Round-trips the new json through the same world check before touching disk; an
            // invalid state throws here and nothing is written.
            new WorldModel(map).Restore(JsonUtility.FromJson<MatchState>(json));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var existed = File.Exists(path);
            var valid = ReadValid(path, map) != null;
            // Skips the write when the main file is already valid and byte-identical, so the
            // backup is not rotated for no change.
            if (valid && File.ReadAllText(path) == json) return;
            // Copies the damaged main file aside before the atomic write replaces it.
            if (existed && !valid) PreserveDamaged(path);
            if (File.Exists(path + ".bak") && ReadValid(path + ".bak", map) == null)
                PreserveDamaged(path + ".bak");
            // A .tmp only matters when neither the main nor the backup is readable, since it may
            // hold the last usable data.
            if (!valid && ReadValid(path + ".bak", map) == null
                && File.Exists(path + ".tmp"))
                PreserveDamaged(path + ".tmp");
            // The last argument tells the writer whether the current main file is valid and may
            // become the backup.
            AtomicTextFile.Write(path, json, valid);
        }
    }
}
