/*
 * Applies a downloaded or unpacked game build under an install root, checks that the new build
 * starts healthy, and falls back to the previous build if it does not. Main parses the arguments,
 * finds the root and takes a per-session mutex. It then waits for the old game process to exit and
 * dispatches to ExecuteApplyZip, ExecuteApply or ExecuteStandalone. ExecuteApplyZip verifies and
 * extracts an archive into versions/<version>-build<n> and hands that folder to ExecuteApply.
 * ExecuteApply rewrites current.json, launches the exe and polls its health.json, calling
 * PerformRollback on failure. State shared across all steps lives in the static flags and the log
 * path set by Main.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

namespace BraleMex.Updater
{
    public static class Program
    {
        /// <summary>
        /// Set by --silent or --headless; when true, LogError writes to the console and log file
        /// only and shows no message box.
        /// </summary>
        private static bool s_IsSilent = false;
        /// <summary>
        /// Set by --no-launch. ExecuteApply then returns right after switching current.json, with
        /// no launch or health check, and PerformRollback restores current.json without starting
        /// the previous build.
        /// </summary>
        private static bool s_NoLaunch = false;
        /// <summary>
        /// Passed verbatim as the argument string both to the new build and to a rolled-back build.
        /// </summary>
        private static string s_LaunchArgs = "";
        /// <summary>
        /// Stays null until Main resolves the root, so anything logged before that goes only to the
        /// console.
        /// </summary>
        private static string s_LogPath = null;

        [STAThread]
        public static int Main(string[] args)
        {
            // Empty strings and zeros mean "not given". An empty action selects standalone mode,
            // and pid 0 skips the wait for the old process.
            string action = "";
            int pid = 0;
            string newVersion = "";
            int newBuild = 0;
            string targetDir = "";
            string zipPath = "";
            string exeName = "DunyaKlasik.exe";
            string appRoot = "";
            string sha256 = "";

            // Options are case-insensitive and unknown arguments are ignored. A repeated option
            // keeps its last value, so "--apply A --targetDir B" applies B.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Equals("--apply-zip", StringComparison.OrdinalIgnoreCase))
                {
                    action = "apply-zip";
                    // The archive path may follow --apply-zip directly, but only if the next token
                    // does not start with "--". Otherwise zipPath is left for --zipPath. The same
                    // rule applies to --apply and targetDir.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) zipPath = args[++i];
                }
                else if (arg.Equals("--apply", StringComparison.OrdinalIgnoreCase))
                {
                    action = "apply";
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) targetDir = args[++i];
                }
                else if (arg.Equals("--standalone", StringComparison.OrdinalIgnoreCase)) action = "standalone";
                else if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) || arg.Equals("--headless", StringComparison.OrdinalIgnoreCase)) s_IsSilent = true;
                else if (arg.Equals("--no-launch", StringComparison.OrdinalIgnoreCase)) s_NoLaunch = true;
                else if (arg.Equals("--launch-args", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) s_LaunchArgs = args[++i];
                else if (arg.Equals("--pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) int.TryParse(args[++i], out pid);
                else if (arg.Equals("--newVersion", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) newVersion = args[++i];
                else if (arg.Equals("--newBuild", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) int.TryParse(args[++i], out newBuild);
                else if (arg.Equals("--targetDir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) targetDir = args[++i];
                else if (arg.Equals("--zipPath", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) zipPath = args[++i];
                else if (arg.Equals("--exeName", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) exeName = args[++i];
                else if (arg.Equals("--appRoot", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) appRoot = args[++i];
                else if (arg.Equals("--sha256", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) sha256 = args[++i];
            }

            // An --appRoot that is missing or does not exist falls back to ResolveAppRoot. A given
            // root is made absolute and stripped of trailing separators so later Path.Combine
            // calls and the relative exe path come out consistent.
            string root = string.IsNullOrEmpty(appRoot) || !Directory.Exists(appRoot) ? ResolveAppRoot() : Path.GetFullPath(appRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The log sits in the install root, so every later LogInfo/LogError appends to the
            // same file for the whole run.
            s_LogPath = Path.Combine(root, "updater.log");

            bool createdNew;
            // The "Local\\" prefix scopes the mutex to the current session. A second updater in
            // that session gets createdNew false and exits with code 2 before touching any files.
            using (var mutex = new Mutex(true, "Local\\DunyaKlasik_Updater_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    LogError("Başka bir güncelleyici süreci zaten çalışıyor (Mutex kilitli).");
                    return 2;
                }

                try
                {
                    // The game must be gone before files are replaced or relaunched. If it is
                    // still running after 15 s, nothing is changed and the exit code is 3.
                    if (pid > 0)
                    {
                        LogInfo("Oyun surecinin kapanmasi bekleniyor (PID: " + pid + ")...");
                        if (!WaitForProcessExit(pid, 15000))
                        {
                            LogError("HATA: Eski oyun süreci (PID " + pid + ") 15 saniye içinde kapanmadı. Güncelleme iptal edildi.");
                            return 3;
                        }
                        LogInfo("Eski oyun sureci kapandi.");
                    }

                    // Any other action value, including none at all, runs standalone mode.
                    if (action == "apply")
                    {
                        return ExecuteApply(root, targetDir, newVersion, newBuild, exeName);
                    }
                    else if (action == "apply-zip")
                    {
                        return ExecuteApplyZip(root, zipPath, newVersion, newBuild, exeName, sha256);
                    }
                    else
                    {
                        return ExecuteStandalone(root);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // Exit codes by exception type: 4 for InvalidOperationException (an archive
                    // path rejected by SafeExtractZip), 5 for CryptographicException (hash
                    // mismatch), 6 for FileNotFoundException. Everything else returns 1, including
                    // the DirectoryNotFoundException from ExecuteApply, which is not a
                    // FileNotFoundException.
                    LogError("GÜVENLİK HATASI: " + ex.Message);
                    return 4;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    LogError("DOĞRULAMA HATASI: " + ex.Message);
                    return 5;
                }
                catch (FileNotFoundException ex)
                {
                    LogError("DOSYA HATASI: " + ex.Message);
                    return 6;
                }
                catch (Exception ex)
                {
                    LogError("GÜNCELLEME HATASI: " + ex.Message);
                    return 1;
                }
            }
        }

        /// <summary>
        /// Writes a UTC ISO-8601 line to stdout and appends it to the log file. Any I/O error is
        /// swallowed, so logging can never abort an update step.
        /// </summary>
        private static void LogInfo(string msg)
        {
            try
            {
                string line = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] [INFO] " + msg;
                Console.WriteLine(line);
                if (!string.IsNullOrEmpty(s_LogPath))
                {
                    File.AppendAllText(s_LogPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { /* Prevent recursive logging exceptions */ }
        }

        /// <summary>
        /// Same line format as LogInfo but sent to stderr. Unless silent, it also shows the message
        /// in a modal box, which blocks the updater until the user dismisses it.
        /// </summary>
        private static void LogError(string msg)
        {
            try
            {
                string line = "[" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") + "] [ERROR] " + msg;
                Console.Error.WriteLine(line);
                if (!string.IsNullOrEmpty(s_LogPath))
                {
                    File.AppendAllText(s_LogPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { /* Prevent recursive logging exceptions */ }

            if (!s_IsSilent)
            {
                try
                {
                    MessageBox.Show(msg, "Dünya Klasik Güncelleyici", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { /* Suppress window handle errors if headless */ }
            }
        }

        /// <summary>
        /// Finds the install root from the updater's own folder. It prefers an ancestor holding
        /// current.json together with the launcher or updater exe, then any folder holding
        /// current.json, then a per-user LocalAppData\Programs folder, and finally the updater's
        /// own folder.
        /// </summary>
        private static string ResolveAppRoot()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            
            // 1. Check if we are running from versions/{version}/ (e.g. parent of versions/{version}/ is appRoot)
            string parent2 = Path.GetFullPath(Path.Combine(baseDir, "..", ".."));
            // Example: an updater running from C:\Game\versions\1.2.0-build7 gives parent2 =
            // C:\Game. That is chosen when C:\Game holds current.json and one of the two root
            // exes.
            if (File.Exists(Path.Combine(parent2, "current.json")) && (File.Exists(Path.Combine(parent2, "DunyaKlasikLauncher.exe")) || File.Exists(Path.Combine(parent2, "DunyaKlasikUpdater.exe"))))
            {
                return parent2;
            }

            // 2. Check the parent folder
            string parent1 = Path.GetFullPath(Path.Combine(baseDir, ".."));
            if (File.Exists(Path.Combine(parent1, "current.json")) && (File.Exists(Path.Combine(parent1, "DunyaKlasikLauncher.exe")) || File.Exists(Path.Combine(parent1, "DunyaKlasikUpdater.exe"))))
            {
                return parent1;
            }

            // 3. Check current directory
            if (File.Exists(Path.Combine(baseDir, "current.json"))) return baseDir;
            // Weaker matches need only current.json. The order is the updater's own folder, then
            // grandparent, then parent.
            if (File.Exists(Path.Combine(parent2, "current.json"))) return parent2;
            if (File.Exists(Path.Combine(parent1, "current.json"))) return parent1;

            // 4. Fallback to standard LocalAppData
            string localApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DunyaKlasik");
            // Returned only if the folder exists; otherwise the updater's own folder is the root
            // even without current.json.
            if (Directory.Exists(localApp)) return localApp;

            return baseDir;
        }

        /// <summary>
        /// Returns true once the pid no longer resolves to a process, false when timeoutMs runs
        /// out. Any exception, not just ArgumentException, is also counted as "exited".
        /// </summary>
        public static bool WaitForProcessExit(int pid, int timeoutMs)
        {
            try
            {
                // Mono returns at once from WaitForExit on a process it did not start, so the pid is
                // looked up again until GetProcessById throws (the process is gone) or time runs out.
                var watch = Stopwatch.StartNew();
                while (true)
                {
                    using (var proc = Process.GetProcessById(pid))
                    {
                        if (proc.WaitForExit(250)) return true;
                    }
                    // Each round waits up to 250 ms plus a 50 ms sleep, so the timeout is checked
                    // about every 300 ms. With 15000 ms that is roughly 50 rounds.
                    if (watch.ElapsedMilliseconds >= timeoutMs) return false;
                    Thread.Sleep(50);
                }
            }
            catch (ArgumentException) { return true; } // Process already exited
            catch { return true; }
        }

        /// <summary>
        /// Snapshot of one entry in current.json: a version string, a numeric build and an exe path
        /// that is either relative to the root or absolute. BuildCode stays 0 when the file has
        /// none.
        /// </summary>
        public class LastKnownGoodInfo
        {
            public string Version;
            public int BuildCode;
            public string ExePath;
        }

        /// <summary>
        /// Reads current.json with regexes rather than a JSON parser. It returns null when the file
        /// is missing or unreadable, when exePath is absent, or when that exe no longer exists on
        /// disk. A non-null result therefore always points at a launchable file.
        /// </summary>
        public static LastKnownGoodInfo ReadCurrentInfo(string appRoot)
        {
            string filePath = Path.Combine(appRoot, "current.json");
            if (!File.Exists(filePath)) return null;
            try
            {
                string text = File.ReadAllText(filePath, Encoding.UTF8);
                var info = new LastKnownGoodInfo();
                // Regex.Match takes the first occurrence. In files written by
                // UpdateCurrentJsonAtomically the top-level keys precede the nested lastKnownGood
                // block, so the active entry is read, not the backup.
                var verMatch = Regex.Match(text, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                if (verMatch.Success) info.Version = verMatch.Groups[1].Value;
                var buildMatch = Regex.Match(text, "\"buildCode\"\\s*:\\s*(\\d+)");
                if (buildMatch.Success) int.TryParse(buildMatch.Groups[1].Value, out info.BuildCode);
                var exeMatch = Regex.Match(text, "\"exePath\"\\s*:\\s*\"([^\"]+)\"");
                if (exeMatch.Success) info.ExePath = exeMatch.Groups[1].Value;

                if (!string.IsNullOrEmpty(info.ExePath))
                {
                    // A relative exePath is stored with forward slashes and converted here. For
                    // example "versions/1.2.0-build7/X.exe" under C:\Game becomes
                    // C:\Game\versions\1.2.0-build7\X.exe.
                    string fullExePath = Path.IsPathRooted(info.ExePath) ? info.ExePath : Path.Combine(appRoot, info.ExePath.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(fullExePath))
                    {
                        return info;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Accepts a health.json text only if status is "healthy" and version, buildCode and pid
        /// all equal what was launched. Version and status compare case-insensitively. The pid
        /// match ties the report to this exact process and not an earlier run.
        /// </summary>
        private static bool ValidateHealthPayload(string text, string expectedVersion, int expectedBuild, int expectedPid, DateTime launchTimeUtc)
        {
            if (string.IsNullOrEmpty(text)) return false;
            try
            {
                var statusMatch = Regex.Match(text, "\"status\"\\s*:\\s*\"([^\"]+)\"");
                if (!statusMatch.Success || !string.Equals(statusMatch.Groups[1].Value, "healthy", StringComparison.OrdinalIgnoreCase)) return false;

                var verMatch = Regex.Match(text, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                if (!verMatch.Success || !string.Equals(verMatch.Groups[1].Value, expectedVersion, StringComparison.OrdinalIgnoreCase)) return false;

                var buildMatch = Regex.Match(text, "\"buildCode\"\\s*:\\s*(\\d+)");
                if (!buildMatch.Success) return false;
                if (!int.TryParse(buildMatch.Groups[1].Value, out int actualBuild) || actualBuild != expectedBuild) return false;

                var pidMatch = Regex.Match(text, "\"pid\"\\s*:\\s*(\\d+)");
                if (!pidMatch.Success) return false;
                if (!int.TryParse(pidMatch.Groups[1].Value, out int actualPid) || actualPid != expectedPid) return false;

                var tsMatch = Regex.Match(text, "\"timestamp\"\\s*:\\s*\"([^\"]+)\"");
                // The timestamp is optional, and an unparsable one is ignored. A parsed one must
                // be no older than 5 s before launch. With launch at 12:00:10 UTC, 12:00:04 is
                // rejected and 12:00:06 accepted.
                if (tsMatch.Success)
                {
                    if (DateTime.TryParse(tsMatch.Groups[1].Value, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime ts))
                    {
                        if (ts.ToUniversalTime() < launchTimeUtc.AddSeconds(-5)) return false;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Activates an already unpacked build folder. It checks the exe, UnityPlayer.dll and the
        /// _Data folder, saves the current entry as last-known-good, rewrites current.json and then
        /// watches the launched process for a valid health report. Returns 0 on success and 7 after
        /// any rollback; validation failures throw to Main.
        /// </summary>
        public static int ExecuteApply(string appRoot, string targetDir, string newVersion, int newBuild, string exeName)
        {
            // ExecuteApplyZip passes an absolute path, while --apply may pass one relative to the
            // root, such as "versions/1.2.0-build7".
            string fullTargetDir = Path.IsPathRooted(targetDir) ? targetDir : Path.Combine(appRoot, targetDir);
            if (!Directory.Exists(fullTargetDir))
            {
                throw new DirectoryNotFoundException("Hedef sürüm dizini bulunamadı: " + fullTargetDir);
            }

            string targetExe = Path.Combine(fullTargetDir, exeName);
            if (!File.Exists(targetExe))
            {
                throw new FileNotFoundException("Hedef sürüm ana yürütülebilir dosyası bulunamadı: " + targetExe);
            }

            string unityPlayer = Path.Combine(fullTargetDir, "UnityPlayer.dll");
            string dataDir = Path.Combine(fullTargetDir, "DunyaKlasik_Data");
            // Only the presence of these Unity runtime parts is checked, not their contents.
            if (!File.Exists(unityPlayer) || !Directory.Exists(dataDir))
            {
                throw new FileNotFoundException("Hedef sürümde kritik Unity çalışma dosyaları eksik (UnityPlayer.dll veya DunyaKlasik_Data).");
            }

            // Adım 1: Mevcut sürümü LastKnownGood olarak oku
            var prevGood = ReadCurrentInfo(appRoot);

            // Adım 2: current.json dosyasını atomik yaz ile güncelle
            string relExePath = MakeRelativePath(appRoot, targetExe);
            // The previous entry is read before the rewrite, then stored as lastKnownGood inside
            // the new current.json. It is also kept in memory for PerformRollback.
            UpdateCurrentJsonAtomically(appRoot, newVersion, newBuild, relExePath, prevGood);
            LogInfo("Yeni surum aktifleştirildi: " + newVersion + " (Derleme " + newBuild + ")");

            // In no-launch mode the new build stays active without any health check.
            if (s_NoLaunch)
            {
                LogInfo("Guncelleme tamamlandi (--no-launch belirtildigi icin oyun baslatilmadi).");
                return 0;
            }

            string healthJsonPath = Path.Combine(fullTargetDir, "health.json");
            // A health.json left from an earlier run is removed so that only a report written
            // after this launch can pass. A failed delete is ignored, and the pid and timestamp
            // checks still reject stale content.
            try { if (File.Exists(healthJsonPath)) File.Delete(healthJsonPath); } catch { }

            LogInfo("Yeni oyun baslatiliyor: " + targetExe);
            // UseShellExecute starts the exe through the shell with its own folder as working
            // directory, so its relative asset paths resolve.
            var startInfo = new ProcessStartInfo
            {
                FileName = targetExe,
                Arguments = s_LaunchArgs ?? "",
                WorkingDirectory = fullTargetDir,
                UseShellExecute = true
            };

            Process newProc = null;
            try
            {
                newProc = Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                LogError("Yeni sürüm başlatılamadı: " + ex.Message + ". Geri dönüş başlatılıyor...");
                PerformRollback(appRoot, newVersion, newBuild, prevGood, exeName);
                return 7;
            }

            // Process.Start can return null with shell execution, for example when no new process
            // is created; that is handled like a launch failure.
            if (newProc == null)
            {
                LogError("Yeni sürüm süreci oluşturulamadı. Geri dönüş başlatılıyor...");
                PerformRollback(appRoot, newVersion, newBuild, prevGood, exeName);
                return 7;
            }

            // Taken after the start, so the 5 s timestamp tolerance in ValidateHealthPayload
            // covers small clock differences around launch.
            var launchTimeUtc = DateTime.UtcNow;
            LogInfo("Yeni surum saglik denetimi baslatildi (Watchdog izlemesi, PID: " + newProc.Id + ")...");

            bool healthOk = false;
            int msElapsed = 0;
            // Polls every 250 ms for up to 6000 ms, that is 24 checks. A read that fails on a
            // half-written file just waits for the next round.
            while (msElapsed < 6000)
            {
                Thread.Sleep(250);
                msElapsed += 250;

                if (File.Exists(healthJsonPath))
                {
                    try
                    {
                        string text = File.ReadAllText(healthJsonPath, Encoding.UTF8);
                        if (ValidateHealthPayload(text, newVersion, newBuild, newProc.Id, launchTimeUtc))
                        {
                            healthOk = true;
                            break;
                        }
                    }
                    catch { /* Not fully written yet, continue */ }
                }

                // An exited process gets one more read of health.json, since it may have written
                // the report just before exiting. Success then also needs exit code 0; a healthy
                // report with a nonzero exit code still rolls back.
                if (newProc.HasExited)
                {
                    if (!healthOk && File.Exists(healthJsonPath))
                    {
                        try
                        {
                            string text = File.ReadAllText(healthJsonPath, Encoding.UTF8);
                            if (ValidateHealthPayload(text, newVersion, newBuild, newProc.Id, launchTimeUtc))
                            {
                                healthOk = true;
                            }
                        }
                        catch { }
                    }

                    if (healthOk && newProc.ExitCode == 0)
                    {
                        break;
                    }

                    LogError("KRİTİK HATA: Yeni sürüm geçerli sağlık onayı vermeden kapandı veya çöktü (Exit Code: " + newProc.ExitCode + "). Geri dönüş (Rollback) uygulanıyor...");
                    PerformRollback(appRoot, newVersion, newBuild, prevGood, exeName);
                    return 7;
                }
            }

            // Reaching this point without healthOk means the 6 s ran out while the process kept
            // running. It is killed and given up to 2 s to exit before the folder is quarantined
            // and current.json restored.
            if (!healthOk)
            {
                LogError("KRİTİK HATA: Yeni sürüm " + 6 + " saniye içinde geçerli sağlık onayı (" + healthJsonPath + ") vermedi. Süreç sonlandırılıyor ve geri dönüş (Rollback) uygulanıyor...");
                try
                {
                    if (!newProc.HasExited)
                    {
                        newProc.Kill();
                        newProc.WaitForExit(2000);
                    }
                }
                catch { }

                PerformRollback(appRoot, newVersion, newBuild, prevGood, exeName);
                return 7;
            }

            LogInfo("Yeni surum saglik dogrulamasi basarili (PID: " + newProc.Id + ", Sürüm: " + newVersion + ", Build: " + newBuild + ").");
            return 0;
        }

        /// <summary>
        /// Marks the failed build in quarantine.json. It then points current.json back at the
        /// previous build if that exe still exists and relaunches it unless no-launch is set.
        /// Otherwise it restores current.json from current.json.bak.
        /// </summary>
        private static void PerformRollback(string appRoot, string failedVersion, int failedBuild, LastKnownGoodInfo prevGood, string exeName)
        {
            // Quarantine happens first and regardless of whether a previous build is available.
            QuarantineBuild(appRoot, failedVersion, failedBuild);

            if (prevGood != null && !string.IsNullOrEmpty(prevGood.ExePath))
            {
                string prevExePath = Path.IsPathRooted(prevGood.ExePath) ? prevGood.ExePath : Path.Combine(appRoot, prevGood.ExePath.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(prevExePath))
                {
                    LogInfo("Geri donus surumune geciliyor: " + prevGood.Version + " (Derleme " + prevGood.BuildCode + ")");
                    // The restored entry is written without a lastKnownGood block, since no
                    // lastGood argument is passed.
                    UpdateCurrentJsonAtomically(appRoot, prevGood.Version, prevGood.BuildCode, prevGood.ExePath);

                    if (!s_NoLaunch)
                    {
                        LogInfo("Eski calisan surum yeniden baslatiliyor: " + prevExePath);
                        try
                        {
                            var procInfo = new ProcessStartInfo
                            {
                                FileName = prevExePath,
                                Arguments = s_LaunchArgs ?? "",
                                WorkingDirectory = Path.GetDirectoryName(prevExePath),
                                UseShellExecute = true
                            };
                            Process.Start(procInfo);
                        }
                        catch (Exception ex)
                        {
                            LogError("Eski sürüm başlatılırken hata: " + ex.Message);
                        }
                    }
                    return;
                }
            }

            // Fallback to current.json.bak
            string bakPath = Path.Combine(appRoot, "current.json.bak");
            // The .bak copy was taken by UpdateCurrentJsonAtomically just before the new entry was
            // written, so it holds the pre-update current.json. A missing .bak leaves current.json
            // pointing at the failed build.
            if (File.Exists(bakPath))
            {
                try
                {
                    string currentPath = Path.Combine(appRoot, "current.json");
                    File.Copy(bakPath, currentPath, true);
                    LogInfo("current.json.bak dosyasindan geri donus yapildi.");
                }
                catch { }
            }
        }

        /// <summary>
        /// Rebuilds quarantine.json as {"quarantined": [...]}. Every quoted string already in the
        /// file is kept as an entry, except the key name itself. The failed build is then added in
        /// two forms, e.g. version "1.4.0" build 12 adds "versions/1.4.0-build12" and
        /// "1.4.0-build12".
        /// </summary>
        public static void QuarantineBuild(string appRoot, string version, int buildCode)
        {
            string filePath = Path.Combine(appRoot, "quarantine.json");
            var builds = new List<string>();

            if (File.Exists(filePath))
            {
                try
                {
                    string text = File.ReadAllText(filePath, Encoding.UTF8);
                    // Simple string match extraction for custom JSON array
                    foreach (Match m in Regex.Matches(text, "\"([^\"]+)\""))
                    {
                        string val = m.Groups[1].Value.Trim();
                        // The regex picks up every quoted token in the file, so the key name has
                        // to be filtered out, and Contains skips exact repeats.
                        if (!string.IsNullOrEmpty(val) && val != "quarantined" && !builds.Contains(val))
                        {
                            builds.Add(val);
                        }
                    }
                }
                catch { }
            }

            string versionsEntry = "versions" + Path.DirectorySeparatorChar + version + "-build" + buildCode;
            if (!builds.Contains(versionsEntry)) builds.Add(versionsEntry);
            string folderEntry = version + "-build" + buildCode;
            if (!builds.Contains(folderEntry)) builds.Add(folderEntry);

            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"quarantined\": [");
            for (int i = 0; i < builds.Count; i++)
            {
                // Backslashes are written as forward slashes, so on Windows the versions entry
                // appears as "versions/…". Write errors are swallowed, so a rollback goes on even
                // if quarantine.json cannot be saved.
                sb.Append("    \"" + builds[i].Replace('\\', '/') + "\"");
                if (i < builds.Count - 1) sb.Append(",");
                sb.AppendLine();
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");

            try
            {
                File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
                LogInfo("Surum karantinaya alindi: " + versionsEntry);
            }
            catch { }
        }

        /// <summary>
        /// Installs a build from a zip archive. It checks the optional SHA-256, extracts into a
        /// .staging sibling of the target folder and refreshes the root launcher and updater exes.
        /// It then swaps the staged folder into place and ends with ExecuteApply on the final
        /// folder.
        /// </summary>
        public static int ExecuteApplyZip(string appRoot, string zipFile, string newVersion, int newBuild, string exeName, string expectedHash = "")
        {
            if (string.IsNullOrEmpty(zipFile) || !File.Exists(zipFile))
            {
                throw new FileNotFoundException("Güncelleme arşivi bulunamadı veya belirtilmedi: " + (zipFile ?? "<boş>"));
            }

            // Verify SHA256 hash if expected
            if (!string.IsNullOrEmpty(expectedHash))
            {
                // ComputeSha256 returns uppercase hex and the compare ignores case, so a lowercase
                // 64-character --sha256 value matches too. With an empty expected hash the check
                // is skipped.
                string actualHash = ComputeSha256(zipFile);
                if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new CryptographicException("Arşiv SHA-256 hash uyuşmazlığı! Hesaplanan: " + actualHash + ", Beklenen: " + expectedHash);
                }
            }

            // 1. Staging klasörü oluştur (versions/{version}-build{buildCode}.staging)
            string relVersionDir = "versions" + Path.DirectorySeparatorChar + newVersion + "-build" + newBuild;
            // Example: root C:\Game, version 1.2.0, build 7 gives C:\Game\versions\1.2.0-build7
            // and staging C:\Game\versions\1.2.0-build7.staging.
            string finalVersionDir = Path.Combine(appRoot, relVersionDir);
            string stagingDir = finalVersionDir + ".staging";

            // A staging folder left by an interrupted run is wiped so extracted files never mix
            // with stale ones.
            if (Directory.Exists(stagingDir))
            {
                Directory.Delete(stagingDir, true);
            }
            Directory.CreateDirectory(stagingDir);

            try
            {
                // 2. Arşivi güvenli şekilde çıkart
                SafeExtractZip(zipFile, stagingDir);

                // 3. Çıkarılan dosyalarda ana EXE var mı kontrol et
                string stagedExe = Path.Combine(stagingDir, exeName);
                // The archive must contain the game exe at its top level, since stagedExe sits
                // directly in the staging folder.
                if (!File.Exists(stagedExe))
                {
                    throw new FileNotFoundException("Arşivden çıkarılan sürümde ana EXE bulunamadı: " + exeName);
                }

                // 4. Root self-update
                // - Deploy root DunyaKlasikLauncher.exe
                string stagedLauncher = Path.Combine(stagingDir, "DunyaKlasikLauncher.exe");
                // A root launcher that cannot be overwritten, for example while in use, gets a
                // .new copy placed next to it instead.
                if (File.Exists(stagedLauncher))
                {
                    string rootLauncher = Path.Combine(appRoot, "DunyaKlasikLauncher.exe");
                    try
                    {
                        File.Copy(stagedLauncher, rootLauncher, true);
                        LogInfo("Kök DunyaKlasikLauncher.exe basariyla guncellendi.");
                    }
                    catch (Exception ex)
                    {
                        LogError("Kök DunyaKlasikLauncher.exe kopyalama hatasi: " + ex.Message);
                        try { File.Copy(stagedLauncher, Path.Combine(appRoot, "DunyaKlasikLauncher.exe.new"), true); } catch { }
                    }
                }

                // - Deploy root DunyaKlasikUpdater.exe, moving the old one aside first
                string stagedUpdater = Path.Combine(stagingDir, "DunyaKlasikUpdater.exe");
                if (File.Exists(stagedUpdater))
                {
                    string rootUpdater = Path.Combine(appRoot, "DunyaKlasikUpdater.exe");
                    try
                    {
                        string oldUpdaterBackup = Path.Combine(appRoot, "DunyaKlasikUpdater.exe.old");
                        try { if (File.Exists(oldUpdaterBackup)) File.Delete(oldUpdaterBackup); } catch { }
                        
                        // A running exe on Windows can usually be renamed but not overwritten. The
                        // current updater is therefore moved to .old first, freeing its name for
                        // the new copy.
                        if (File.Exists(rootUpdater))
                        {
                            File.Move(rootUpdater, oldUpdaterBackup);
                        }
                        File.Copy(stagedUpdater, rootUpdater, true);
                        LogInfo("Kök DunyaKlasikUpdater.exe basariyla yenilendi.");
                    }
                    catch (Exception ex)
                    {
                        // If the swap fails, the new updater is left as DunyaKlasikUpdater.exe.new
                        // for a later step; this is logged as info and the install goes on.
                        LogInfo("DunyaKlasikUpdater.exe aninda yenilenemedi (" + ex.Message + "). Ikinci asama (.new) hazirlaniyor...");
                        try { File.Copy(stagedUpdater, Path.Combine(appRoot, "DunyaKlasikUpdater.exe.new"), true); } catch { }
                    }
                }

                // 5. Staging klasörünü atomik isim değişimi yöntemiyle nihai hedefe taşı
                if (Directory.Exists(finalVersionDir))
                {
                    // An existing build folder of the same name is renamed to .old, replaced by
                    // the staging folder and then deleted best-effort. The name is thus briefly
                    // free between the two moves but never holds a half-extracted tree.
                    string backupDir = finalVersionDir + ".old";
                    if (Directory.Exists(backupDir)) Directory.Delete(backupDir, true);
                    
                    Directory.Move(finalVersionDir, backupDir);
                    Directory.Move(stagingDir, finalVersionDir);
                    
                    // Temizle
                    try { Directory.Delete(backupDir, true); } catch { }
                }
                else
                {
                    Directory.Move(stagingDir, finalVersionDir);
                }
            }
            finally
            {
                // Runs on every exit path. After a successful move the staging path no longer
                // exists; after a failure the partial extraction is removed before the exception
                // reaches Main.
                if (Directory.Exists(stagingDir))
                {
                    try { Directory.Delete(stagingDir, true); } catch { }
                }
            }

            // 6. Mevcut apply adımını çalıştır (Sağlık kontrolü, Rollback ve CurrentJson güncelleme)
            return ExecuteApply(appRoot, finalVersionDir, newVersion, newBuild, exeName);
        }

        /// <summary>
        /// Extracts every entry under destinationDirectory, overwriting existing files. The first
        /// entry that names a rooted path, a drive colon or a ".." segment, or that resolves
        /// outside the folder, throws InvalidOperationException. Entries processed before it stay
        /// on disk.
        /// </summary>
        public static void SafeExtractZip(string zipFilePath, string destinationDirectory)
        {
            string fullDestDir = Path.GetFullPath(destinationDirectory);
            // The trailing separator makes the prefix check exact. Without it, "C:\\x\\stage"
            // would also be a prefix of a resolved path under "C:\\x\\stage2".
            if (!fullDestDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullDestDir += Path.DirectorySeparatorChar;
            }

            using (var archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entry path sanitizing
                    string entryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // Entries whose name is empty are skipped.
                    if (string.IsNullOrEmpty(entryPath)) continue;

                    // Reject traversal tokens (e.g., "..\\..\\..\\system32") and rooted path specifications
                    if (entryPath.Contains(".." + Path.DirectorySeparatorChar) || entryPath.StartsWith(".." + Path.DirectorySeparatorChar) || entryPath.Contains(":") || Path.IsPathRooted(entryPath))
                    {
                        // Textual check before resolving: colons are rejected outright, so
                        // "C:evil.txt" or alternate-stream names like "a.txt:s" fail here.
                        throw new InvalidOperationException("Güvenlik Hatası: Geçersiz veya dizin dışına çıkan dosya yolu: " + entry.FullName);
                    }

                    // Normalize and combine to full path
                    string fullTargetPath = Path.GetFullPath(Path.Combine(fullDestDir, entryPath));

                    // Critical check: Ensure target path is STRICTLY INSIDE the destination directory
                    if (!fullTargetPath.StartsWith(fullDestDir, StringComparison.OrdinalIgnoreCase))
                    {
                        // Second check on the resolved absolute path. It catches anything the
                        // textual test misses, such as a name that resolves to the parent only
                        // after normalisation.
                        throw new InvalidOperationException("Güvenlik Hatası: Arşiv dosya yolu sınır dışına çıkıyor (Zip-Slip): " + entry.FullName);
                    }

                    // Handle directory entries
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        // Zip directory entries end in "/" and carry no data, so only the folder
                        // is created.
                        Directory.CreateDirectory(fullTargetPath);
                    }
                    else
                    {
                        string targetParentDir = Path.GetDirectoryName(fullTargetPath);
                        if (!Directory.Exists(targetParentDir))
                        {
                            Directory.CreateDirectory(targetParentDir);
                        }
                        // The parent folder is created first because archives need not list
                        // directory entries before the files in them.
                        entry.ExtractToFile(fullTargetPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Writes current.json by hand: version, buildCode and exePath with forward slashes, plus a
        /// nested lastKnownGood block when lastGood has an exe path. The text goes to
        /// current.json.tmp first and then replaces current.json, keeping the old file as
        /// current.json.bak.
        /// </summary>
        public static void UpdateCurrentJsonAtomically(string appRoot, string version, int buildCode, string relExePath, LastKnownGoodInfo lastGood = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  \"version\": \"{version}\",");
            sb.AppendLine($"  \"buildCode\": {buildCode},");
            sb.AppendLine($"  \"exePath\": \"{relExePath.Replace('\\', '/')}\"");

            if (lastGood != null && !string.IsNullOrEmpty(lastGood.ExePath))
            {
                // The comma sits on its own line after exePath so the base object stays valid JSON
                // whether or not the block follows.
                sb.AppendLine("  ,");
                sb.AppendLine("  \"lastKnownGood\": {");
                sb.AppendLine($"    \"version\": \"{lastGood.Version ?? ""}\",");
                sb.AppendLine($"    \"buildCode\": {lastGood.BuildCode},");
                sb.AppendLine($"    \"exePath\": \"{lastGood.ExePath.Replace('\\', '/')}\"");
                sb.AppendLine("  }");
            }
            sb.AppendLine("}");

            string jsonText = sb.ToString();
            string currentPath = Path.Combine(appRoot, "current.json");
            string tempPath = Path.Combine(appRoot, "current.json.tmp");
            string bakPath = Path.Combine(appRoot, "current.json.bak");

            // The full text is written to the temp file before current.json is touched, so a
            // failed write leaves the existing current.json intact.
            File.WriteAllText(tempPath, jsonText, Encoding.UTF8);

            if (File.Exists(currentPath))
            {
                // Windows atomically replaces the destination file
                try { File.Copy(currentPath, bakPath, true); } catch { }
                // The backup copy is best-effort. File.Replace with a null backup swaps the temp
                // file in, and ignoreMetadataErrors true lets it go ahead when attributes cannot
                // be carried over.
                try
                {
                    File.Replace(tempPath, currentPath, null, true);
                }
                catch
                {
                    // If Replace fails, a plain overwrite copy is tried and the temp file removed.
                    // A failure here propagates to the caller.
                    try
                    {
                        File.Copy(tempPath, currentPath, true);
                        File.Delete(tempPath);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            else
            {
                // With no current.json yet there is nothing to replace or back up, so the temp
                // file is simply renamed.
                File.Move(tempPath, currentPath);
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns the 32-byte digest as 64 uppercase hex
        /// characters.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(filePath))
            {
                byte[] hashBytes = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        private static string MakeRelativePath(string fromPath, string toPath)
        {
            // The base needs a trailing backslash to count as a folder; without it MakeRelativeUri
            // would work relative to its parent.
            Uri fromUri = new Uri(fromPath.EndsWith("\\") ? fromPath : fromPath + "\\");
            Uri toUri = new Uri(toPath);
            Uri relUri = fromUri.MakeRelativeUri(toUri);
            // Example: C:\Game and C:\Game\versions\1.2.0-build7\X.exe give
            // "versions\1.2.0-build7\X.exe". Unescaping turns Uri escapes like %20 back into
            // spaces.
            return Uri.UnescapeDataString(relUri.ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Used when the updater is started without an apply action. It starts the root launcher
        /// and returns 0 only when an install is detected and the launcher exe exists; otherwise it
        /// reports an error and returns 1.
        /// </summary>
        private static int ExecuteStandalone(string appRoot)
        {
            string currentJson = Path.Combine(appRoot, "current.json");
            string versionsDir = Path.Combine(appRoot, "versions");
            // An install counts as present if current.json exists or the versions folder has at
            // least one subfolder.
            if (File.Exists(currentJson) || (Directory.Exists(versionsDir) && Directory.GetDirectories(versionsDir).Length > 0))
            {
                string launcherExe = Path.Combine(appRoot, "DunyaKlasikLauncher.exe");
                if (File.Exists(launcherExe))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = launcherExe,
                        WorkingDirectory = appRoot
                    };
                    Process.Start(startInfo);
                    return 0;
                }
            }

            LogError("Dünya Klasik oyun dosyaları bulunamadı. Lütfen DunyaKlasik-Setup.exe ile kurulum yapın.");
            return 1;
        }
    }
}
