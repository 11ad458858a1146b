/*
 * Picks which installed game executable to run and starts it, with at most one launcher normally
 * running at a time. Main reads its own switches and then takes a named mutex. Under that mutex it
 * swaps in any pending updater helper and loads the quarantine set. It then tries current.json,
 * then current.json.bak, then a scan of the versions folder, checking each candidate with
 * IsValidGameExe. With --resolve-only it prints the chosen path instead of launching; otherwise it
 * starts the game with the remaining arguments, or logs the failure and shows it in a message box,
 * or on stderr under --silent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;

namespace BraleMex.Launcher {
    public static class Program {
        [STAThread]
        public static int Main(string[] args) {
            bool isSilent = false;
            bool resolveOnly = false;
            string explicitAppRoot = "";
            List<string> filteredArgs = new List<string>();

            // Unrecognised arguments are forwarded to the game. A trailing --appRoot with no value
            // after it also lands in the else branch and is forwarded.
            for (int i = 0; i < args.Length; i++) {
                string arg = args[i];
                if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) || arg.Equals("--headless", StringComparison.OrdinalIgnoreCase)) {
                    isSilent = true;
                } else if (arg.Equals("--resolve-only", StringComparison.OrdinalIgnoreCase)) {
                    resolveOnly = true;
                } else if (arg.Equals("--appRoot", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) {
                    explicitAppRoot = args[++i];
                } else {
                    filteredArgs.Add(arg);
                }
            }

            // An empty or nonexistent --appRoot falls back to the launcher's own base directory.
            // Trailing separators are trimmed, so "C:\Game\" becomes "C:\Game" before the file
            // names are combined onto it.
            string appRoot = (string.IsNullOrEmpty(explicitAppRoot) || !Directory.Exists(explicitAppRoot))
                ? AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : Path.GetFullPath(explicitAppRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            string currentJsonPath = Path.Combine(appRoot, "current.json");
            string currentJsonBakPath = Path.Combine(appRoot, "current.json.bak");
            string logPath = Path.Combine(appRoot, "launcher.log");

            // 1. GLOBAL SINGLE-INSTANCE LAUNCHER GUARD
            bool createdNew = false;
            // The mutex is requested as initially owned, and createdNew is false when another
            // process already created it. Exit code 2 means a launcher is already running;
            // resolve-only callers continue anyway, since they only print a path.
            using (System.Threading.Mutex launcherMutex = new System.Threading.Mutex(true, "Local\\DunyaKlasik_Launcher_SingleInstance", out createdNew)) {
                if (!createdNew && !resolveOnly) {
                    // Avoid spawning multiple launchers if user taps relaunch rapidly
                    return 2; // 2: Another instance is already being launched
                }

                try {
                    // This runs before target resolution, and every failure is swallowed inside
                    // it, so a failed helper swap never blocks the launch.
                    ApplyPendingHelperUpdates(appRoot);

                    // 2. READ QUARANTINE MANIFEST
                    HashSet<string> quarantined = LoadQuarantine(appRoot);

                    // 3. RESOLVE ACTIVE TARGET EXECUTABLE
                    string targetExePath = null;

                    // Any read or parse exception leaves targetExePath null, which lets the backup
                    // and directory-scan fallbacks run.
                    if (File.Exists(currentJsonPath)) {
                        try {
                            string jsonText = File.ReadAllText(currentJsonPath, System.Text.Encoding.UTF8);
                            string parsedPath = ParseExePathFromJson(jsonText, appRoot);
                            if (IsValidGameExe(parsedPath, quarantined)) {
                                targetExePath = parsedPath;
                            }
                        } catch {
                            targetExePath = null;
                        }
                    }

                    // 4. FAST FALLBACK TO CURRENT.JSON.BAK
                    if (string.IsNullOrEmpty(targetExePath) && File.Exists(currentJsonBakPath)) {
                        // The backup is consulted only when current.json gave no valid target.
                        // current.json is overwritten only after the backup's path passes
                        // validation, and a failed copy still launches from the backup path.
                        try {
                            string bakText = File.ReadAllText(currentJsonBakPath, System.Text.Encoding.UTF8);
                            string parsedBakPath = ParseExePathFromJson(bakText, appRoot);
                            if (IsValidGameExe(parsedBakPath, quarantined)) {
                                targetExePath = parsedBakPath;
                                // Auto-restore .json from healthy .bak backup
                                try {
                                    File.Copy(currentJsonBakPath, currentJsonPath, true);
                                } catch { }
                            }
                        } catch { }
                    }

                    // 5. EXHAUSTIVE FALLBACK TO LATEST VALID VERSION DIRECTORY
                    if (string.IsNullOrEmpty(targetExePath) || !File.Exists(targetExePath)) {
                        // This also re-runs when the resolved file has disappeared since it was
                        // validated.
                        targetExePath = FindLatestVersionExe(appRoot, quarantined);
                    }

                    // 6. RESOLVE-ONLY EXIT
                    if (resolveOnly) {
                        // The path goes alone on stdout with exit 0, so a calling script can
                        // capture it; a miss writes TARGET_NOT_FOUND to stderr with exit 1.
                        if (!string.IsNullOrEmpty(targetExePath) && File.Exists(targetExePath)) {
                            Console.WriteLine(targetExePath);
                            return 0;
                        } else {
                            Console.Error.WriteLine("TARGET_NOT_FOUND");
                            return 1;
                        }
                    }

                    // 7. FINAL VERIFICATION AND LAUNCH
                    if (string.IsNullOrEmpty(targetExePath) || !File.Exists(targetExePath)) {
                        string missingMsg = "Dünya Klasik oyun dosyaları bulunamadı.\nLütfen kurulumu (DunyaKlasik-Setup.exe) tekrar çalıştırın.";
                        try {
                            // Timestamps are UTC in round-trip "o" format. A failure to write the
                            // log is ignored so the user still sees the message.
                            File.AppendAllText(logPath, "[" + DateTime.UtcNow.ToString("o") + "] [ERROR] " + missingMsg + Environment.NewLine, System.Text.Encoding.UTF8);
                        } catch { }
                        
                        if (!isSilent) {
                            MessageBox.Show(missingMsg, "Dünya Klasik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        } else {
                            // Newlines are flattened so the console error stays on one line.
                            Console.Error.WriteLine("HATA: " + missingMsg.Replace("\n", " "));
                        }
                        return 1;
                    }

                    // The remaining arguments are joined with single spaces as received. The
                    // working directory is the game's own folder, so relative paths the game opens
                    // resolve against its version directory.
                    string passedArgs = filteredArgs.Count > 0 ? string.Join(" ", filteredArgs) : "";
                    ProcessStartInfo psi = new ProcessStartInfo {
                        FileName = targetExePath,
                        Arguments = passedArgs,
                        WorkingDirectory = Path.GetDirectoryName(targetExePath),
                        UseShellExecute = true
                    };

                    Process.Start(psi);
                    // The launcher returns as soon as the process starts and does not wait for the
                    // game to exit.
                    return 0;
                } catch (Exception ex) {
                    // Anything not handled by the inner catches, such as Process.Start failing, is
                    // logged as FATAL and reported the same way as a missing target.
                    try {
                        File.AppendAllText(logPath, "[" + DateTime.UtcNow.ToString("o") + "] [FATAL] " + ex.Message + Environment.NewLine, System.Text.Encoding.UTF8);
                    } catch { }
                    
                    if (!isSilent) {
                        MessageBox.Show("Dünya Klasik başlatılırken bir hata oluştu:\n" + ex.Message, "Dünya Klasik Başlatıcı Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    } else {
                        Console.Error.WriteLine("BASLATICI HATASI: " + ex.Message);
                    }
                    return 1;
                }
            }
        }

        /// <summary>
        /// A candidate passes only if all of these hold: the file exists; its folder name has no
        /// .staging, .old, .bak or .tmp suffix; neither the folder name nor the folder's full
        /// lowercase path is quarantined; and the folder holds UnityPlayer.dll and a
        /// DunyaKlasik_Data directory. For example, versions\build120.staging\DunyaKlasik.exe is
        /// rejected by its suffix.
        /// </summary>
        private static bool IsValidGameExe(string candidatePath, HashSet<string> quarantined) {
            if (string.IsNullOrEmpty(candidatePath) || !File.Exists(candidatePath)) return false;
            string candidateDir = Path.GetDirectoryName(candidatePath);
            if (string.IsNullOrEmpty(candidateDir) || !Directory.Exists(candidateDir)) return false;

            string dirName = Path.GetFileName(candidateDir).ToLowerInvariant();
            if (dirName.EndsWith(".staging") || dirName.EndsWith(".old") || dirName.EndsWith(".bak") || dirName.EndsWith(".tmp")) return false;
            if (quarantined != null && (quarantined.Contains(dirName) || quarantined.Contains(Path.GetFullPath(candidateDir).ToLowerInvariant()))) return false;

            string unityPlayerPath = Path.Combine(candidateDir, "UnityPlayer.dll");
            string dataDirPath = Path.Combine(candidateDir, "DunyaKlasik_Data");
            return File.Exists(unityPlayerPath) && Directory.Exists(dataDirPath);
        }

        /// <summary>
        /// The file is not parsed as JSON: every double-quoted string is taken, keys included, and
        /// the literal "quarantined" is skipped. Each entry adds both its full lowercase text and
        /// its last path segment, so "c:\game\versions\build7" also blocks any folder named build7.
        /// A missing or unreadable file yields an empty set.
        /// </summary>
        private static HashSet<string> LoadQuarantine(string appRoot) {
            HashSet<string> quarantined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string quarantinePath = Path.Combine(appRoot, "quarantine.json");
            if (File.Exists(quarantinePath)) {
                try {
                    string qJson = File.ReadAllText(quarantinePath, System.Text.Encoding.UTF8);
                    foreach (Match m in Regex.Matches(qJson, @"""([^""]+)""")) {
                        string val = m.Groups[1].Value.Trim().ToLowerInvariant();
                        if (!string.IsNullOrEmpty(val) && val != "quarantined") {
                            quarantined.Add(val);
                            quarantined.Add(Path.GetFileName(val));
                        }
                    }
                } catch { }
            }
            return quarantined;
        }

        /// <summary>
        /// The path is found by plain string scanning, not by a JSON parser. It is the text between
        /// the first pair of quotes after the first colon that follows the first "exePath" key,
        /// matched case-insensitively. For example, "versions/build42/DunyaKlasik.exe" becomes
        /// appRoot\versions\build42\DunyaKlasik.exe. Rooted paths are returned unchanged.
        /// </summary>
        private static string ParseExePathFromJson(string json, string appRoot) {
            if (string.IsNullOrEmpty(json)) return null;
            int idx = json.IndexOf("\"exePath\"", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            int colon = json.IndexOf(':', idx);
            if (colon < 0) return null;
            int start = json.IndexOf('"', colon);
            if (start < 0) return null;
            int end = json.IndexOf('"', start + 1);
            if (end < 0) return null;
            string rawExePath = json.Substring(start + 1, end - start - 1).Replace('/', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(rawExePath) ? rawExePath : Path.Combine(appRoot, rawExePath);
        }

        /// <summary>
        /// Only the immediate subfolders of versions are scanned. Folders are pre-filtered by
        /// suffix and quarantine, and the survivors are checked again by IsValidGameExe. The valid
        /// entries are sorted by build code, highest first. List.Sort is not stable, so which of
        /// two folders with equal codes wins is unspecified. It returns null when versions is
        /// missing or no folder qualifies.
        /// </summary>
        private static string FindLatestVersionExe(string appRoot, HashSet<string> quarantined) {
            string versionsRoot = Path.Combine(appRoot, "versions");
            if (!Directory.Exists(versionsRoot)) return null;

            string[] dirs = Directory.GetDirectories(versionsRoot);
            List<VersionEntry> validEntries = new List<VersionEntry>();

            foreach (string dir in dirs) {
                string dirName = Path.GetFileName(dir).ToLowerInvariant();
                if (dirName.EndsWith(".staging") || dirName.EndsWith(".old") || dirName.EndsWith(".bak") || dirName.EndsWith(".tmp")) continue;
                if (quarantined != null && (quarantined.Contains(dirName) || quarantined.Contains(Path.GetFullPath(dir).ToLowerInvariant()))) continue;

                string candidateExe = Path.Combine(dir, "DunyaKlasik.exe");
                if (IsValidGameExe(candidateExe, quarantined)) {
                    validEntries.Add(new VersionEntry {
                        DirectoryPath = dir,
                        BuildCode = ExtractBuildCode(dirName),
                        ExePath = candidateExe
                    });
                }
            }

            if (validEntries.Count == 0) return null;

            // Sort descending by build code
            validEntries.Sort((a, b) => b.BuildCode.CompareTo(a.BuildCode));
            return validEntries[0].ExePath;
        }

        /// <summary>
        /// The digits after "build" are preferred, then the last run of digits, then 0. For
        /// example, "v1.4-build305" gives 305, "v1.4.12" gives 12 and "stable" gives 0. A number
        /// too large for int fails both TryParse calls, so "build99999999999" yields 0 and sorts
        /// last.
        /// </summary>
        private static int ExtractBuildCode(string dirName) {
            Match m = Regex.Match(dirName, @"build(\d+)", RegexOptions.IgnoreCase);
            int code;
            if (m.Success && int.TryParse(m.Groups[1].Value, out code)) {
                return code;
            }
            var digits = Regex.Matches(dirName, @"\d+");
            if (digits.Count > 0) {
                int.TryParse(digits[digits.Count - 1].Value, out code);
                return code;
            }
            return 0;
        }

        /// <summary>
        /// A pending .new updater is put in place by moving the current exe to .old, renaming .new
        /// onto the exe name, then deleting .old. Any .old left from an earlier run is deleted
        /// first, because File.Move fails when the destination exists. If no .new is present, only
        /// a leftover .old is removed. Every step's failure is swallowed.
        /// </summary>
        private static void ApplyPendingHelperUpdates(string appRoot) {
            try {
                // Updater helper update
                string updaterNewPath = Path.Combine(appRoot, "DunyaKlasikUpdater.exe.new");
                string updaterExePath = Path.Combine(appRoot, "DunyaKlasikUpdater.exe");
                string updaterOldPath = Path.Combine(appRoot, "DunyaKlasikUpdater.exe.old");
                if (File.Exists(updaterNewPath)) {
                    try {
                        if (File.Exists(updaterOldPath)) {
                            try { File.Delete(updaterOldPath); } catch { }
                        }
                        if (File.Exists(updaterExePath)) File.Move(updaterExePath, updaterOldPath);
                        File.Move(updaterNewPath, updaterExePath);
                        if (File.Exists(updaterOldPath)) {
                            try { File.Delete(updaterOldPath); } catch { }
                        }
                    } catch { }
                } else if (File.Exists(updaterOldPath)) {
                    // Try cleanup of old locked executable
                    try { File.Delete(updaterOldPath); } catch { }
                }

                // For the launcher itself, only a leftover .old copy is acted on; deletion fails
                // silently while that file is in use.
                string selfNewPath = Path.Combine(appRoot, "DunyaKlasikLauncher.exe.new");
                string selfExePath = Path.Combine(appRoot, "DunyaKlasikLauncher.exe");
                string selfOldPath = Path.Combine(appRoot, "DunyaKlasikLauncher.exe.old");
                if (File.Exists(selfOldPath)) {
                    try { File.Delete(selfOldPath); } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// One record per qualifying version folder from the scan; sorting reads BuildCode, and the
        /// winner's ExePath is returned.
        /// </summary>
        private class VersionEntry {
            public string DirectoryPath;
            public int BuildCode;
            public string ExePath;
        }
    }
}
