/*
 * Keeps the run's shared state in static fields: the Set*Status methods write Status, which Main
 * returns as the exit code, and the count of WarningMessages decides between Success and
 * WithWarnings. Every log line goes through WriteLine, which appends to the file under one lock,
 * and ClearLog truncates the file under the same lock at the start of a run. The dump methods turn
 * SDK objects into indented lines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Valritra
{
    /// <summary>
    /// Log file beside the program and the run's final status, which Main returns as the exit code.
    /// </summary>
    static class Logging
    {
        /// <summary>
        /// Stays Unknown until a Set*Status call; ClearLog sets it back.
        /// </summary>
        internal static ApplicationStatus Status = ApplicationStatus.Unknown;
        internal static List<string> WarningMessages = new List<string>();
        internal static bool IsVersion4;
        internal static string HostVersion = "";
        /// <summary>
        /// Snapshots of this backup that were still found after their removal.
        /// </summary>
        internal static int _iNumSnapshots;

        private static string _errorId = "";
        private static readonly object _lock = new object();
        private static readonly string LogFilePath = Path.Combine(AppContext.BaseDirectory, "Valritra.log");

        /// <summary>
        /// Starts the log file anew and resets the status, the error id and the warnings.
        /// </summary>
        internal static void ClearLog()
        {
            lock (_lock)
            {
                // Truncation takes the append lock, so it cannot interleave with a line being
                // appended.
                File.WriteAllText(LogFilePath, "");
            }
            Status = ApplicationStatus.Unknown;
            _errorId = "";
            WarningMessages.Clear();
        }

        internal static void LogMessage(string message, LogMessageType type)
        {
            if (type == LogMessageType.Debug)
                message = "[DEBUG] " + message;
            WriteLine(message);
        }

        internal static void LogMessage(string message, int indent)
        {
            // Indent is a count of spaces; a negative count makes new string throw
            // ArgumentOutOfRangeException.
            WriteLine(new string(' ', indent) + message);
        }

        /// <summary>
        /// Downloads report from other threads, so lines are written one at a time.
        /// </summary>
        private static void WriteLine(string message)
        {
            lock (_lock)
            {
                // The file is opened and closed for each line; the time is local.
                File.AppendAllText(LogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Success, or WithWarnings when any warning was recorded.
        /// </summary>
        internal static void SetSuccessStatus()
        {
            // Decided from the warnings present at this call: with two warnings recorded the
            // status becomes WithWarnings, and warnings added afterwards do not change it.
            Status = WarningMessages.Count > 0 ? ApplicationStatus.WithWarnings : ApplicationStatus.Success;
            LogMessage("Status: " + Status, LogMessageType.Normal);
        }

        internal static void SetFailureStatus(string message)
        {
            Status = ApplicationStatus.Failure;
            LogMessage("#FAILURE: " + message, LogMessageType.Normal);
        }

        internal static void SetAbortedStatus()
        {
            Status = ApplicationStatus.Aborted;
            LogMessage("Status: " + Status, LogMessageType.Normal);
        }

        internal static void SetErrorID(string errorId)
        {
            _errorId = errorId;
            LogMessage("Error id: " + _errorId, LogMessageType.Normal);
        }

        internal static void DumpObjectContent(ObjectContent[] contents)
        {
            if (contents == null)
            {
                LogMessage("No object content", 2);
                return;
            }

            foreach (ObjectContent content in contents)
            {
                // Values are written with ToString, so objects without their own override show
                // only their type name.
                LogMessage("Object " + content.obj.type + "=" + content.obj.Value, 2);
                // An object without properties logs only its header line.
                if (content.propSet == null)
                    continue;
                foreach (DynamicProperty property in content.propSet)
                    LogMessage(property.name + ": " + property.val, 4);
            }
        }

        /// <summary>
        /// The layout itself must not be null; missing inner arrays are skipped, and files are
        /// listed as configuration, disks, snapshots, then logs.
        /// </summary>
        internal static void DumpFileLayout(VirtualMachineFileLayout layout)
        {
            DumpFiles("Configuration file", layout.configFile);
            if (layout.disk != null)
                foreach (VirtualMachineFileLayoutDiskLayout disk in layout.disk)
                    DumpFiles("Disk file", disk.diskFile);
            if (layout.snapshot != null)
                foreach (VirtualMachineFileLayoutSnapshotLayout snapshot in layout.snapshot)
                    DumpFiles("Snapshot file", snapshot.snapshotFile);
            DumpFiles("Log file", layout.logFile);
        }

        private static void DumpFiles(string kind, string[] files)
        {
            if (files == null)
                return;
            foreach (string file in files)
                LogMessage(kind + ": " + file, 2);
        }
    }
}
