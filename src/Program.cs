/*
 * Main parses the arguments, runs the backup or the listing, and returns Logging.Status as the
 * exit code; invalid arguments print the usage and return Failure without writing the log.
 */
using System;

namespace Valritra
{
    class Program
    {
        /// <summary>
        /// Runs the command; the exit code is the final ApplicationStatus.
        /// </summary>
        static int Main(string[] args)
        {
            switch (CommandLine.Parse(args))
            {
                case ApplicationCommands.Backup:
                    VmwareBackup.Backup();
                    break;
                case ApplicationCommands.List:
                    VmwareBackup.ListVirtualMachines();
                    break;
                default:
                    Console.WriteLine(CommandLine.Usage);
                    return (int)ApplicationStatus.Failure;
            }

            return (int)Logging.Status;
        }
    }
}
