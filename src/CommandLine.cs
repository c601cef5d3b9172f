/*
 * Parse reads the command from args[0] and then the flags, refilling the static Parameters that
 * other code reads afterwards, and returns the command or Unknown. Switches without a value only
 * set booleans; every other flag consumes the next argument as its value. After the loop the
 * '|'-separated machine list is split into VirtualMachineNames and the required flags are checked.
 * GetDiskNamesForVirtualMachine relies on Parse having run, since it pairs positions in that list
 * with groups of DiskName.
 */
using System;
using System.Collections.Generic;

namespace Valritra
{
    /// <summary>
    /// Parses the command and its flags into Parameters; command and flags are case-insensitive.
    /// </summary>
    static class CommandLine
    {
        /// <summary>
        /// Strings are "" when not given, booleans false.
        /// </summary>
        internal class CommandLineParameters
        {
            public string VMwareHostname { get; set; } = "";
            public string Username { get; set; } = "";
            public string Password { get; set; } = "";
            public string VirtualMachineName { get; set; } = "";
            /// <summary>
            /// Filled by Parse from VirtualMachineName; assigning VirtualMachineName later does not
            /// update it.
            /// </summary>
            public List<string> VirtualMachineNames { get; set; } = new List<string>();
            public string DestinationPath { get; set; } = "";
            /// <summary>
            /// One '|'-separated group per machine, matched by position in VirtualMachineNames, not
            /// by name.
            /// </summary>
            public string DiskName { get; set; } = "";
            public bool TakeSnapshot { get; set; }
            public bool QuiesceFileSystem { get; set; }
            public bool StopVmBeforeBackup { get; set; }
            public bool RestartAfterBackup { get; set; }
            public bool ExcludeIndependentDisks { get; set; }
            public bool DownloadFlatDiskFile { get; set; }
            public bool GetDetailedVMInfo { get; set; }
            public string IMPUsername { get; set; } = "";
            public string IMPPassword { get; set; } = "";
            public string NETUsername { get; set; } = "";
            public string NETPassword { get; set; } = "";
        }

        /// <summary>
        /// Shared static state: each Parse replaces the object, so a reference taken before a Parse
        /// keeps the old values.
        /// </summary>
        internal static CommandLineParameters Parameters = new CommandLineParameters();

        internal const string Usage =
            "Usage:\n" +
            "  Valritra backup -host HOST -user USER [-password P] -vm \"NAME[|NAME...]\" -destination FOLDER\n" +
            "                  [-disk \"DISK[^DISK...][|...]\"] [-snapshot] [-quiesce] [-stop] [-restart]\n" +
            "                  [-excludeindependent] [-flat] [-impuser [DOMAIN\\]USER -imppassword P]\n" +
            "                  [-netuser USER -netpassword P]\n" +
            "  Valritra list -host HOST -user USER [-password P] [-detailed]";

        /// <summary>
        /// Returns Unknown when there is no command, a flag is unknown or lacks its value, or a
        /// required flag is missing.
        /// </summary>
        internal static ApplicationCommands Parse(string[] args)
        {
            // Reset first, so a call that returns Unknown early does not leave values from an
            // earlier call.
            Parameters = new CommandLineParameters();
            if (args.Length == 0)
                return ApplicationCommands.Unknown;

            ApplicationCommands command;
            switch (args[0].ToLower())
            {
                case "backup":
                    command = ApplicationCommands.Backup;
                    break;
                case "list":
                    command = ApplicationCommands.List;
                    break;
                default:
                    return ApplicationCommands.Unknown;
            }

            for (int i = 1; i < args.Length; i++)
            {
                string flag = args[i].ToLower();
                switch (flag)
                {
                    // Switches without a value end the iteration with continue, so the value read
                    // below is skipped.
                    case "-snapshot": Parameters.TakeSnapshot = true; continue;
                    case "-quiesce": Parameters.QuiesceFileSystem = true; continue;
                    case "-stop": Parameters.StopVmBeforeBackup = true; continue;
                    case "-restart": Parameters.RestartAfterBackup = true; continue;
                    case "-excludeindependent": Parameters.ExcludeIndependentDisks = true; continue;
                    case "-flat": Parameters.DownloadFlatDiskFile = true; continue;
                    case "-detailed": Parameters.GetDetailedVMInfo = true; continue;
                }

                // A value flag needs one more argument: for "list -host", i is 1 and i + 1 equals
                // the length 2, so the result is Unknown.
                if (i + 1 == args.Length)
                    return ApplicationCommands.Unknown;
                // The pre-increment consumes the value, so the loop resumes at the argument after
                // it; a value starting with '-' is taken as is, so "-host -user" sets the host to
                // "-user".
                string value = args[++i];
                switch (flag)
                {
                    // A flag given twice keeps its last value.
                    case "-host": Parameters.VMwareHostname = value; break;
                    case "-user": Parameters.Username = value; break;
                    case "-password": Parameters.Password = value; break;
                    case "-vm": Parameters.VirtualMachineName = value; break;
                    case "-destination": Parameters.DestinationPath = value; break;
                    case "-disk": Parameters.DiskName = value; break;
                    case "-impuser": Parameters.IMPUsername = value; break;
                    case "-imppassword": Parameters.IMPPassword = value; break;
                    case "-netuser": Parameters.NETUsername = value; break;
                    case "-netpassword": Parameters.NETPassword = value; break;
                    // An unknown flag is only rejected here, after the argument following it has
                    // been taken as its value.
                    default: return ApplicationCommands.Unknown;
                }
            }

            // Empty pieces are dropped: "A||B|" gives ["A", "B"], so B sits at position 1 when its
            // disk group is looked up.
            Parameters.VirtualMachineNames = new List<string>(Parameters.VirtualMachineName.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));

            // Host and user are needed by both commands; the password may stay empty.
            if (Parameters.VMwareHostname == "" || Parameters.Username == "")
                return ApplicationCommands.Unknown;
            if (command == ApplicationCommands.Backup && (Parameters.VirtualMachineName == "" || Parameters.DestinationPath == ""))
                return ApplicationCommands.Unknown;

            return command;
        }

        /// <summary>
        /// The '|'-separated group of DiskName at the position of the machine in
        /// VirtualMachineNames; "" when there is none.
        /// </summary>
        internal static string GetDiskNamesForVirtualMachine(string virtualMachineName)
        {
            // Names compare case-insensitively; with a repeated name the first position wins.
            int index = Parameters.VirtualMachineNames.FindIndex(name => string.Equals(name, virtualMachineName, StringComparison.OrdinalIgnoreCase));
            // Empty groups are kept so positions line up: DiskName "a^b||c" with machines X, Y, Z
            // gives X "a^b", Y "" and Z "c". An empty DiskName splits into one empty group.
            string[] groups = Parameters.DiskName.Split('|');
            // With fewer groups than machines, the later machines get "".
            if (index < 0 || index >= groups.Length)
                return "";
            return groups[index];
        }
    }
}
