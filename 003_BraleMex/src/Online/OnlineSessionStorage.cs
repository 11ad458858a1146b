/*
 * Keeps one saved online session on disk so that a dropped player can rejoin. OnlineSavedSession
 * is the JSON shape, and the static storage class saves, loads, clears and ages it. Saving and
 * loading both treat a session without matchId or reconnectToken as absent, and an invalid or
 * unreadable file is deleted on load. UpdateDisconnectTime and HasPendingSession build on
 * LoadSession. The path comes from a custom override, else the active data directory, else Unity's
 * persistent data path.
 */
using System;
using System.IO;
using UnityEngine;

namespace BraleMex.Online
{
    [Serializable]
    public class OnlineSavedSession
    {
        public int version = 1;
        public string matchId = "";
        public string roomCode = "";
        public string playerName = "";
        public int slotIndex = -1;
        public int playerIndex = -1;
        public string reconnectToken = "";
        
        public bool isRelay = false;
        public string hostIp = "127.0.0.1";
        public ushort hostPort = 7777;
        
        /// <summary>
        /// These hold Unix seconds, and 0 means not set; HasPendingSession falls back from
        /// disconnectUnixTime to lastActiveUnixTime.
        /// </summary>
        public long lastActiveUnixTime = 0;
        public long disconnectUnixTime = 0;
    }

    public static class OnlineSessionStorage
    {
        private static string customPath;

        public static string GetSessionFilePath()
        {
            // A path set through SetCustomSessionFilePath wins; passing null or an empty string
            // restores the default location.
            if (!string.IsNullOrEmpty(customPath)) return customPath;
            return Path.Combine(WorldGame.ActiveDataDirectory ?? Application.persistentDataPath, "online-session.json");
        }

        public static void SetCustomSessionFilePath(string path)
        {
            customPath = path;
        }

        public static void SaveSession(OnlineSavedSession session)
        {
            if (session == null || string.IsNullOrEmpty(session.matchId) || string.IsNullOrEmpty(session.reconnectToken))
                return;

            try
            {
                string path = GetSessionFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                
                string json = JsonUtility.ToJson(session, true);
                bool hadPreviousFile = File.Exists(path);
                AtomicTextFile.Write(
                    path,
                    json,
                    hadPreviousFile);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[OnlineSessionStorage] Oturum kaydedilemedi: " + ex.Message);
            }
        }

        public static OnlineSavedSession LoadSession()
        {
            try
            {
                string path = GetSessionFilePath();
                if (!File.Exists(path)) return null;

                string json = File.ReadAllText(path);
                var session = JsonUtility.FromJson<OnlineSavedSession>(json);
                if (session == null || string.IsNullOrEmpty(session.matchId) || string.IsNullOrEmpty(session.reconnectToken))
                {
                    ClearSession();
                    return null;
                }
                return session;
            }
            catch
            {
                ClearSession();
                return null;
            }
        }

        public static void ClearSession()
        {
            try
            {
                string path = GetSessionFilePath();
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        public static void UpdateDisconnectTime(long unixTime = 0)
        {
            var session = LoadSession();
            if (session != null)
            {
                // A positive argument is used as given; 0 or less means the current UTC time.
                session.disconnectUnixTime = unixTime > 0 ? unixTime : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                SaveSession(session);
            }
        }

        public static bool HasPendingSession(out OnlineSavedSession session, out int remainingSeconds)
        {
            session = LoadSession();
            remainingSeconds = 0;
            if (session == null) return false;

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // If both times are 0, elapsed is the whole current Unix time, so the session counts
            // as expired and is cleared.
            long disconnectTime = session.disconnectUnixTime > 0 ? session.disconnectUnixTime : session.lastActiveUnixTime;
            long elapsed = now - disconnectTime;

            // Example: 45 s after disconnect, 60 - 45 = 15 seconds remain and the method returns
            // true. At 60 s or later the result is clamped to 0, and the session is cleared.
            remainingSeconds = Mathf.Max(0, Mathf.CeilToInt(OnlineProtocol.ReconnectTimeoutSeconds - elapsed));
            if (remainingSeconds <= 0)
            {
                ClearSession();
                session = null;
                return false;
            }
            return true;
        }
    }
}
