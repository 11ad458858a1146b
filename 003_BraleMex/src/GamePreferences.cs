/*
 * Player settings as a JSON-serialisable class, plus file storage for them. Validate is the single
 * rule for acceptable values, and Read applies it. Load therefore returns the file's settings, or
 * else those of its .bak copy, or else defaults. Write skips the disk when the file already holds
 * the same JSON, and copies an unreadable existing file aside under a unique name. It then passes
 * the text to AtomicTextFile.Write.
 */
using System;
using System.IO;
using UnityEngine;

namespace BraleMex
{
    [Serializable]
    public class GamePreferences
    {
        public int version = 1;
        public int aiPace = 1;
        public bool reducedMotion = false;
        public float soundVolume = 0.35f;
        public bool guideEnabled = true;
        public bool updateNotificationsEnabled = true;

        public GamePreferences Copy()
        {
            return new GamePreferences
            {
                version = version,
                aiPace = aiPace,
                reducedMotion = reducedMotion,
                soundVolume = soundVolume,
                guideEnabled = guideEnabled,
                updateNotificationsEnabled = updateNotificationsEnabled
            };
        }

        public void Validate()
        {
            // Accepts version 1, aiPace 0..2 and a finite soundVolume in 0..1. Anything else
            // throws.
            if (version != 1 || aiPace < 0 || aiPace > 2
                || float.IsNaN(soundVolume) || float.IsInfinity(soundVolume)
                || soundVolume < 0f || soundVolume > 1f)
            {
                throw new InvalidOperationException("Oyun tercihleri geçersiz.");
            }
        }

        public float ComputerDelay(bool movementVisible)
        {
            // aiPace 0, 1 and 2 map to 0.25, 0.65 and 1.3 seconds.
            float baseDelay = aiPace == 0 ? 0.25f : (aiPace == 2 ? 1.3f : 0.65f);
            // Reduced motion shortens the sweep, but cannot turn a long AI sequence
            // into one immediate board change.
            if (!movementVisible || reducedMotion)
            {
                return baseDelay;
            }
            // With movement shown, every pace waits at least 1.6 s: pace 0 gives max(0.25, 1.6) =
            // 1.6, and pace 2 also gives 1.6.
            return Mathf.Max(baseDelay, 1.6f);
        }
    }

    /// <summary>Device-local preferences; never sent to any service.</summary>
    public static class PreferencesFile
    {
        static GamePreferences Read(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                var value = JsonUtility.FromJson<GamePreferences>(File.ReadAllText(path));
                if (value == null)
                {
                    return null;
                }
                value.Validate();
                return value;
            }
            catch (Exception)
            {
                // Malformed JSON, I/O errors and failed validation all count as absent, so Load
                // falls through to the next source.
                return null;
            }
        }

        public static GamePreferences Load(string path)
        {
            return Read(path) ?? Read(path + ".bak") ?? new GamePreferences();
        }

        public static void Write(string path, GamePreferences value)
        {
            value.Validate();
            string expectedJson = JsonUtility.ToJson(value, true);
            // When the file already holds the same valid JSON, the method returns without writing.
            if (Read(path) != null && File.ReadAllText(path) == expectedJson) { return; }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            bool existed = File.Exists(path);
            bool readable = Read(path) != null;
            if (existed && !readable)
            {
                // Keeps the unreadable contents under a fresh .damaged-<guid>.json name. The false
                // argument stops an existing file of that name from being overwritten.
                File.Copy(path, path + ".damaged-" + Guid.NewGuid().ToString("N") + ".json", false);
            }
            AtomicTextFile.Write(path, expectedJson, readable, null);
        }
    }
}
