/*
 * Keeps the mod's session log on disk under ModLoader.ModsFolder in Logs/LongHaulOverhaul. Info,
 * Debug, Error and Fatal entries are appended to latest.log at once and kept in a 100-entry memory
 * buffer. Verbose and Warning messages are deduplicated into caches that two System.Timers timers
 * write out every ten seconds on thread-pool threads. Before a direct write, a latest.log of 5 MiB
 * or more is renamed to the next latest_N.log segment. Initialize must run first: it builds every
 * path and turns a previous session's unfinished latest.log into a crash log. MarkShutdownNormal
 * flushes the caches, writes the clean-shutdown marker and merges all segments into one file under
 * Errors or PreviousLogs, while SaveManualLog merges a copy into ManualLogs mid-session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using TLDLoader;
using UnityEngine;
using LongHaulOverhaul.Config;

namespace LongHaulOverhaul.GeneralManagers
{
    public static class DebugLogManager
    {
        private static string logFolderPath;
        private static string latestLogPath;
        private static string crashLogFolderPath;
        private static string errorLogFolderPath;
        private static string manualLogFolderPath;
        private static string previousLogFolderPath;

        /// <summary>
        /// Written as the last entry by MarkShutdownNormal; at startup, its presence anywhere in
        /// latest.log means the previous session ended cleanly, and its absence means a crash.
        /// </summary>
        private static string sessionEndMarker = "END_OF_LOG_SESSION";
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes; checked only before direct writes, so a file can pass
        /// it by one entry, and cache flushes never trigger rotation.
        /// </summary>
        private static int maxLogSize = 5 * 1024 * 1024;
        /// <summary>
        /// Holds only directly written entries, never Verbose or Warning ones.
        /// </summary>
        private static List<string> liveLogBuffer = new List<string>();
        private static DateTime lastVerboseLogTime = DateTime.MinValue;
        private static bool applicationQuitting = false;

        private static readonly List<string> verboseCache = new List<string>();
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so flushes run off Unity's
        /// main thread; this is why the caches are only read and changed under a lock.
        /// </summary>
        private static readonly System.Timers.Timer verboseFlushTimer = new System.Timers.Timer(10000);
        /// <summary>
        /// Counts duplicates dropped since the last flush; reported in the Debug summary and then
        /// reset to zero.
        /// </summary>
        private static int skippedVerboseLogs = 0;

        private static readonly List<string> warningCache = new List<string>();
        private static readonly System.Timers.Timer warningFlushTimer = new System.Timers.Timer(10000);
        private static int skippedWarningLogs = 0;
        /// <summary>
        /// Taken around every write, rotation and merge of the log files, since the timers flush
        /// on thread-pool threads while the main thread writes to the same files.
        /// </summary>
        private static readonly object fileLock = new object();

        /// <summary>
        /// Once true, EnsureLogFileExists stops checking the disk; each merge sets it back to false
        /// because the merge removes latest.log.
        /// </summary>
        private static bool fileCreated = false;
        /// <summary>
        /// Set by any Error or Fatal entry and read by MergeAndSaveLogs to choose Errors over
        /// PreviousLogs.
        /// </summary>
        private static bool hasSessionError = false;

        #region Initialization

        public static void Initialize()
        {
            try
            {
                logFolderPath = Path.Combine(ModLoader.ModsFolder, "Logs", "LongHaulOverhaul");
                latestLogPath = Path.Combine(logFolderPath, "latest.log");
                crashLogFolderPath = Path.Combine(logFolderPath, "CrashLogs");
                errorLogFolderPath = Path.Combine(logFolderPath, "Errors");
                manualLogFolderPath = Path.Combine(logFolderPath, "ManualLogs");
                previousLogFolderPath = Path.Combine(logFolderPath, "PreviousLogs");

                // CreateDirectory does nothing for folders that already exist, so these calls are
                // repeatable on every start.
                Directory.CreateDirectory(logFolderPath);
                Directory.CreateDirectory(crashLogFolderPath);
                Directory.CreateDirectory(errorLogFolderPath);
                Directory.CreateDirectory(manualLogFolderPath);
                Directory.CreateDirectory(previousLogFolderPath);

                hasSessionError = false;
                // Runs before the timers start, so no flush can append to the previous session's
                // latest.log before it has been inspected and removed.
                HandleCrashLogOnStart();

                // Verbose logs flush every 10 seconds
                verboseFlushTimer.Elapsed += FlushVerboseLogs;
                verboseFlushTimer.AutoReset = true;
                verboseFlushTimer.Start();

                // Warnings flush every 10 seconds, if enabled
                warningFlushTimer.Elapsed += FlushWarningLogs;
                warningFlushTimer.AutoReset = true;
                // The warning timer starts only if warnings are enabled at this moment, and
                // turning them on later doesn't start it. WriteLog caches warnings either way, and
                // a flush that finds warnings disabled leaves them unwritten, including at
                // shutdown.
                if (ConfigManager.Settings?.EnableWarningLogging ?? false)
                {
                    warningFlushTimer.Start();
                }

                if (ConfigManager.Settings?.EnableInfoLogging ?? false)
                {
                    Debug.Log("[DebugLogManager] DebugLogManager initialized.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[DebugLogManager] DebugLogManager initialization failed: " + ex.Message);
            }
        }

        #endregion

        #region Flush Methods

        /// <summary>
        /// Writes the cached (already deduplicated) verbose logs to the log file.
        /// </summary>
        private static void FlushVerboseLogs(object sender, ElapsedEventArgs e)
        {
            List<string> toWrite;
            lock (verboseCache)
            {
                if (verboseCache.Count == 0) return;
                // The cache is copied and cleared under the lock and the file is written after the
                // lock is released, so WriteLog callers aren't blocked by disk I/O.
                toWrite = new List<string>(verboseCache);
                verboseCache.Clear();
            }

            foreach (var msg in toWrite)
            {
                try
                {
                    // Entries carry the time of the flush, not of the WriteLog call, so a Verbose
                    // line can be stamped up to ten seconds late and land after direct entries
                    // written in between.
                    string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | Verbose   | {msg}";
                    lock (fileLock)
                    {
                        EnsureLogFileExists();
                        File.AppendAllText(latestLogPath, logEntry + Environment.NewLine);
                    }
                    Debug.Log($"[DebugLogManager] {logEntry}");
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[DebugLogManager] Failed to write verbose log to file: {ex.Message}");
                }
            }
            if (ConfigManager.Settings?.EnableDebugLogging ?? false)
            {
                Debug.Log($"[DebugLogManager] Flushed {toWrite.Count} verbose logs to file. Skipped {skippedVerboseLogs} duplicates.");
            }
            skippedVerboseLogs = 0;
        }

        /// <summary>
        /// Writes the cached (already deduplicated) warning logs to the log file.
        /// Only flushes if warnings are enabled in config.
        /// </summary>
        private static void FlushWarningLogs(object sender, ElapsedEventArgs e)
        {
            // If warning logging is disabled, skip flush
            if (!(ConfigManager.Settings?.EnableWarningLogging ?? false))
                return;

            List<string> toWrite;
            lock (warningCache)
            {
                if (warningCache.Count == 0) return;
                toWrite = new List<string>(warningCache);
                warningCache.Clear();
            }

            foreach (var msg in toWrite)
            {
                try
                {
                    string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | Warning   | {msg}";
                    lock (fileLock)
                    {
                        EnsureLogFileExists();
                        File.AppendAllText(latestLogPath, logEntry + Environment.NewLine);
                    }
                    Debug.LogWarning($"[DebugLogManager] {logEntry}");
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[DebugLogManager] Failed to write warning log to file: {ex.Message}");
                }
            }
            if (ConfigManager.Settings?.EnableDebugLogging ?? false)
            {
                Debug.Log($"[DebugLogManager] Flushed {toWrite.Count} warning logs to file. Skipped {skippedWarningLogs} duplicates.");
            }
            skippedWarningLogs = 0;
        }

        #endregion

        #region Crash/Error Handling

        private static void HandleCrashLogOnStart()
        {
            try
            {
                if (File.Exists(latestLogPath))
                {
                    string[] lines = File.ReadAllLines(latestLogPath);
                    bool cleanShutdownMarkerFound = lines.Any(line => line.Contains(sessionEndMarker));

                    if (!cleanShutdownMarkerFound)
                    {
                        // CRASH scenario:
                        // 1) Grab the content
                        string content = File.ReadAllText(latestLogPath);
                        // 2) Save it to the crash log first
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            // MergeAndSaveCrashLog moves latest.log into a numbered segment and
                            // merges it with any segments left from the crashed session, so the
                            // crash log includes rotated parts too.
                            MergeAndSaveCrashLog();
                        }
                        // 3) Delete the latest.log
                        if (File.Exists(latestLogPath))
                        {
                            // Still present only if the content was blank or the merge failed
                            // before moving it; it is removed either way so the new session starts
                            // a fresh file.
                            File.Delete(latestLogPath);
                        }
                    }
                    else
                    {
                        // CLEAN shutdown:
                        // just delete latest.log (no crash log)
                        File.Delete(latestLogPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to handle crash log on start: {ex.Message}");
            }
        }

        #endregion

        #region Core Writer

        private static void EnsureLogFileExists()
        {
            // FileInfo.Length in WriteLog throws if the file is missing, so the file must exist
            // before the size check, even though AppendAllText would create it on its own.
            if (!fileCreated && !File.Exists(latestLogPath))
            {
                File.WriteAllText(latestLogPath, string.Empty);
                fileCreated = true;
            }
        }

        private static int GetNextIndex()
        {
            // The pattern also matches latest.log and the timestamped merge files; both are
            // skipped, the latter because their suffix doesn't parse as an int. With latest_1 and
            // latest_3 present the result is 4, and with none it is 1.
            var files = Directory.GetFiles(logFolderPath, "latest*.log");
            int maxIndex = 0;
            foreach (var file in files)
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                if (fileName == "latest") continue;
                if (fileName.StartsWith("latest_") && int.TryParse(fileName.Replace("latest_", ""), out int idx))
                {
                    maxIndex = Math.Max(maxIndex, idx);
                }
            }
            return maxIndex + 1;
        }

        private static void RotateLogFile()
        {
            try
            {
                int nextIndex = GetNextIndex();
                string archivePath = Path.Combine(logFolderPath, $"latest_{nextIndex}.log");

                // Since the index is one above the highest existing one, this file normally
                // doesn't exist; removing it keeps File.Move from throwing.
                if (File.Exists(archivePath))
                {
                    File.Delete(archivePath);
                }

                // If this move fails, the catch leaves latest.log in place at full size, so every
                // later direct write retries the rotation.
                File.Move(latestLogPath, archivePath);
                File.WriteAllText(latestLogPath, string.Empty);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to rotate log file: {ex.Message}");
            }
        }

        public static void WriteLog(string message, string logLevel)
        {
            // Level names are matched exactly and case-sensitively, and an unknown level is only
            // reported to the Unity console. No settings are checked here; callers decide which
            // levels to log.
            if (logLevel != "Warning" && logLevel != "Error" && logLevel != "Fatal" &&
                logLevel != "Info" && logLevel != "Debug" && logLevel != "Verbose")
            {
                Debug.LogError($"[DebugLogManager] Invalid log level: {logLevel}. Message: {message}");
                return;
            }

            logLevel = logLevel == "Fatal" ? "Fatal Error" : logLevel;
            // PadRight(10) lines up the column: "Info" gets six trailing spaces, while "Fatal
            // Error" is eleven characters and gets no padding.
            string paddedLogLevel = logLevel.PadRight(10);
            string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {paddedLogLevel} | {message}";

            // Mark if there's an error or fatal
            if (logLevel == "Error" || logLevel == "Fatal Error")
            {
                hasSessionError = true;
            }

            // Verbose logs cached
            if (logLevel == "Verbose")
            {
                lock (verboseCache)
                {
                    // The duplicate check is an exact match within the current flush window, so
                    // the same message is accepted again after the next flush.
                    if (verboseCache.Contains(message))
                    {
                        skippedVerboseLogs++;
                        return;
                    }
                    // Only the raw message is cached; the timestamp and level built above are
                    // discarded and rebuilt at flush time.
                    verboseCache.Add(message);
                }
                return;
            }

            // Warning logs cached
            if (logLevel == "Warning")
            {
                lock (warningCache)
                {
                    if (warningCache.Contains(message))
                    {
                        skippedWarningLogs++;
                        return;
                    }
                    warningCache.Add(message);
                }
                return;
            }

            // Info/Debug/Error/Fatal logs: write directly
            Debug.Log($"[DebugLogManager] {logEntry}");
            liveLogBuffer.Add(logEntry);
            // Keeps the newest 100 entries: the 101st add removes index 0, the oldest.
            if (liveLogBuffer.Count > 100)
            {
                liveLogBuffer.RemoveAt(0);
            }

            try
            {
                lock (fileLock)
                {
                    EnsureLogFileExists();
                    // The size is checked before appending, so a file at exactly 5,242,880 bytes is
                    // rotated first, and the new entry starts the fresh latest.log.
                    if (new FileInfo(latestLogPath).Length >= maxLogSize)
                    {
                        RotateLogFile();
                    }
                    File.AppendAllText(latestLogPath, logEntry + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to write to log file: {ex.Message}");
            }
        }

        #endregion

        #region Shutdown

        public static void MarkShutdownNormal()
        {
            applicationQuitting = true;
            Debug.Log("[DebugLogManager] Application shutdown marked as normal.");

            try
            {
                // Flush ALL cached logs before shutdown
                FlushVerboseLogs(null, null);
                // Both flushes are called directly with null arguments, which they don't use, so
                // cached lines reach the file before the marker.
                FlushWarningLogs(null, null);

                lock (fileLock)
                {
                    // Mark with END_OF_LOG_SESSION
                    EnsureLogFileExists();
                    // The marker is written before merging, so if the merge below fails and latest.log
                    // stays behind, the next start still treats the session as a clean shutdown.
                    File.AppendAllText(latestLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | Info       | {sessionEndMarker}{Environment.NewLine}");

                    // Merge session logs, save to error or previous
                    MergeAndSaveLogs();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to mark normal shutdown: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes only crash_*.log and error_*.log; PreviousLogs and ManualLogs are kept. The
        /// Verbose entries written here go to the cache and reach disk at the next flush.
        /// </summary>
        public static void ClearOldLogsOnVersionChange()
        {
            try
            {
                if (Directory.Exists(crashLogFolderPath))
                {
                    foreach (var file in Directory.GetFiles(crashLogFolderPath, "crash_*.log"))
                    {
                        File.Delete(file);
                        if (ConfigManager.Settings?.EnableVerboseLogging ?? false)
                            WriteLog($"Deleted old crash log: {file}", "Verbose");
                    }
                }

                if (Directory.Exists(errorLogFolderPath))
                {
                    foreach (var file in Directory.GetFiles(errorLogFolderPath, "error_*.log"))
                    {
                        File.Delete(file);
                        if (ConfigManager.Settings?.EnableVerboseLogging ?? false)
                            WriteLog($"Deleted old error log: {file}", "Verbose");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to clear old logs on version change: {ex.Message}");
            }
        }

        /// <summary>
        /// Merges all session logs into a single file and saves it to Errors/ if an error
        /// or fatal occurred this session, otherwise to PreviousLogs/.
        /// </summary>
        private static void MergeAndSaveLogs()
        {
            try
            {
                int nextIndex = GetNextIndex();
                string archivePath = Path.Combine(logFolderPath, $"latest_{nextIndex}.log");
                if (File.Exists(latestLogPath))
                {
                    // Turning latest.log into the highest-numbered segment lets one numeric sort
                    // put every part of the session in write order.
                    File.Move(latestLogPath, archivePath);
                }

                var files = Directory
                    .GetFiles(logFolderPath, "latest*.log")
                    .OrderBy(f =>
                    {
                        string n = Path.GetFileNameWithoutExtension(f);
                        if (n == "latest") return int.MaxValue;
                        // Sorting by the parsed number keeps latest_10 after latest_9, which a
                        // text sort would not; names without a number sort last.
                        return int.TryParse(n.Replace("latest_", ""), out int idx) ? idx : int.MaxValue;
                    })
                    .ToList();

                if (files.Count == 0)
                {
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                        Debug.Log("[DebugLogManager] No log files to merge during shutdown.");
                    return;
                }

                string mergedContent = string.Join(Environment.NewLine, files.SelectMany(f => File.ReadAllLines(f)));
                if (string.IsNullOrWhiteSpace(mergedContent))
                {
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                        Debug.Log("[DebugLogManager] Merged log content is empty, skipping save.");
                    return;
                }

                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // The merged text is written next to the segments and then moved; the cleanup
                // below doesn't see it because the file list was built before it existed.
                string mergedFilePath = Path.Combine(logFolderPath, $"latest_{timestamp}.log");
                File.WriteAllText(mergedFilePath, mergedContent);

                // Decide where to store: Errors or PreviousLogs
                string targetFolder = hasSessionError ? errorLogFolderPath : previousLogFolderPath;
                string prefix = hasSessionError ? "error" : "previous";
                string newLogPath = Path.Combine(targetFolder, $"{prefix}_{timestamp}.log");

                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    Debug.Log($"[DebugLogManager] {(hasSessionError ? "An error or fatal occurred this session" : "No errors or fatal this session")}, saving to {targetFolder}");
                }

                File.Move(mergedFilePath, newLogPath);

                // If no error, keep only 5 Previous Logs
                if (!hasSessionError)
                {
                    // Ordered by creation time, oldest first, so only the five newest previous
                    // logs survive; error logs are not pruned here.
                    var allPrevious = Directory
                        .GetFiles(previousLogFolderPath, "previous_*.log")
                        .OrderBy(f => File.GetCreationTime(f))
                        .ToList();

                    while (allPrevious.Count > 5)
                    {
                        if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                            Debug.Log($"[DebugLogManager] Deleting old previous log: {allPrevious[0]}");
                        File.Delete(allPrevious[0]);
                        allPrevious.RemoveAt(0);
                    }
                }

                // Cleanup session logs
                foreach (var file in files)
                {
                    File.Delete(file);
                }

                // With both flags reset, the next WriteLog recreates latest.log, and the next
                // session starts with no error recorded.
                fileCreated = false;
                hasSessionError = false; // reset for next session
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to merge and save logs: {ex.Message}");
            }
        }

        private static void MergeAndSaveCrashLog()
        {
            try
            {
                // Uses the same move, sort and merge steps as MergeAndSaveLogs, but the result
                // goes straight into CrashLogs and hasSessionError is left alone.
                int nextIndex = GetNextIndex();
                string archivePath = Path.Combine(logFolderPath, $"latest_{nextIndex}.log");
                if (File.Exists(latestLogPath))
                {
                    File.Move(latestLogPath, archivePath);
                }

                var files = Directory
                    .GetFiles(logFolderPath, "latest*.log")
                    .OrderBy(f =>
                    {
                        string n = Path.GetFileNameWithoutExtension(f);
                        if (n == "latest") return int.MaxValue;
                        return int.TryParse(n.Replace("latest_", ""), out int idx) ? idx : int.MaxValue;
                    })
                    .ToList();

                if (files.Count == 0)
                {
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                        Debug.Log("[DebugLogManager] No log files to merge for crash log.");
                    return;
                }

                string mergedContent = string.Join(Environment.NewLine, files.SelectMany(f => File.ReadAllLines(f)));
                if (string.IsNullOrWhiteSpace(mergedContent))
                {
                    if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                        Debug.Log("[DebugLogManager] Merged crash log content is empty, skipping save.");
                    return;
                }

                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                string crashFilePath = Path.Combine(crashLogFolderPath, $"crash_{timestamp}.log");

                if (ConfigManager.Settings?.EnableDebugLogging ?? false)
                {
                    Debug.Log($"[DebugLogManager] Crash detected on startup, saving crash log to {crashFilePath}");
                }

                File.WriteAllText(crashFilePath, mergedContent);

                foreach (var file in files)
                {
                    File.Delete(file);
                }

                fileCreated = false;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to merge and save crash log: {ex.Message}");
            }
        }

        public static void SaveCrashLog()
        {
            try
            {
                string crashLogPath = Path.Combine(
                    crashLogFolderPath,
                    $"crash_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log"
                );
                // Copies only the current latest.log, not rotated segments. If latest.log doesn't
                // exist, the copy throws and only an error is logged, and a second save in the
                // same second overwrites the first.
                File.Copy(latestLogPath, crashLogPath, overwrite: true);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to save crash log: {ex.Message}");
            }
        }

        [Obsolete("Use MarkShutdownNormal for error handling.")]
        public static void SaveErrorLog()
        {
            Debug.LogWarning("[DebugLogManager] SaveErrorLog is deprecated. Use MarkShutdownNormal instead.");
        }

        public static void SaveManualLog(string logName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logName))
                {
                    Debug.LogError("[DebugLogManager] Invalid or empty log name provided. Manual log save aborted.");
                    return;
                }

                // Each invalid file-name character becomes an underscore: splitting "run:1" on ':'
                // and joining with "_" gives "run_1".
                string sanitizedLogName = string.Join("_", logName.Split(Path.GetInvalidFileNameChars()));
                lock (fileLock)
                {
                    // Rotation moves latest.log into a numbered segment and leaves an empty
                    // latest.log, which the merge then moves as one more, empty, segment.
                    RotateLogFile();
                    MergeAndSaveManualLog(sanitizedLogName);

                    // Restores an empty latest.log for further writes; fileCreated is false, but
                    // EnsureLogFileExists will find the file and skip recreating it.
                    File.WriteAllText(latestLogPath, string.Empty);
                    fileCreated = false;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to save manual log: {ex.Message}");
            }
        }

        private static void MergeAndSaveManualLog(string sanitizedLogName)
        {
            try
            {
                int nextIndex = GetNextIndex();
                string archivePath = Path.Combine(logFolderPath, $"latest_{nextIndex}.log");

                if (File.Exists(latestLogPath))
                {
                    File.Move(latestLogPath, archivePath);
                }

                var files = Directory.GetFiles(logFolderPath, "latest*.log")
                    .OrderBy(f =>
                    {
                        string n = Path.GetFileNameWithoutExtension(f);
                        if (n == "latest") return int.MaxValue;
                        return int.TryParse(n.Replace("latest_", ""), out int idx) ? idx : int.MaxValue;
                    }).ToList();

                if (files.Count == 0) return;

                string mergedContent = string.Join(Environment.NewLine, files.SelectMany(f => File.ReadAllLines(f)));
                if (string.IsNullOrWhiteSpace(mergedContent)) return;

                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                string newLogPath = Path.Combine(manualLogFolderPath, $"manual_{sanitizedLogName}_{timestamp}.log");
                File.WriteAllText(newLogPath, mergedContent);

                // The merged text is written back as latest_1.log and every other segment is
                // deleted, so the session so far becomes one segment and later rotations continue
                // from latest_2. For example, segments latest_1 to latest_3 end up as one latest_1
                // holding all three, which the shutdown merge still includes.
                string fallbackLatestPath = Path.Combine(logFolderPath, "latest_1.log");
                File.WriteAllText(fallbackLatestPath, mergedContent);

                foreach (var file in files)
                {
                    if (Path.GetFileName(file) != "latest_1.log")
                    {
                        File.Delete(file);
                    }
                }

                if (ConfigManager.Settings?.EnableInfoLogging ?? false)
                {
                    Debug.Log($"[DebugLogManager] Manual log saved successfully: {newLogPath}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[DebugLogManager] Failed to merge and save manual log: {ex.Message}");
            }
        }

        #endregion

        #region Access
        public static List<string> GetLiveLogs()
        {
            // Returns a copy, so callers can't change the buffer and later writes don't alter the
            // returned list.
            return new List<string>(liveLogBuffer);
        }
        #endregion
    }
}
