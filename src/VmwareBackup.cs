/*
 * Runs the two commands against a VMware host's /sdk web service. Backup connects once, then for
 * each requested machine resolves its id, optionally stops it and snapshots it, downloads
 * configuration files and then disk files into destination\machine, restarts it if it was stopped
 * and removes its snapshots. ListVirtualMachines connects and prints one line per machine.
 * Progress goes to standard output as pipe-separated ESX_OP_ lines and details go to Logging.
 * Options come from CommandLine.Parameters, and Backup polls AbortManager.ShouldAbortNow between
 * steps so that the shared cleanup after the loop still removes a pending snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Valritra
{
    class VmwareBackup
    {
        /// <summary>
        /// Windows API call that PrepareDestinationAccess uses to authenticate to the destination
        /// share. A return of 0 means success; any other value is only logged.
        /// </summary>
        [DllImport("Mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string lpPassword, string lpUsername, uint dwFlags);

        /// <summary>
        /// Resets per-run state and must run before any download, because
        /// WebDownloader.DownloadFile appends to the list that ClearListOfDownloadedFiles creates.
        /// </summary>
        internal static void InitializeRun()
        {
            Logging.ClearLog();
            WebDownloader.ClearListOfDownloadedFiles();
            AbortManager.ResetAbortFile();
        }

        /// <summary>
        /// Returns true only if the run was not aborted, no per-machine error was recorded and
        /// Logging.Status is not Failure. Any exception is caught, reported with ESX_OP_EXCE and
        /// turned into false after cleanup.
        /// </summary>
        internal static bool Backup()
        {
            VimService service = null;
            // Id of the machine whose snapshot may still exist; -1 means none. This lets the
            // cleanup after the loop, or after an exception, remove it when the loop exits early.
            int snapshotVmId = -1;
            // Created at most once per run by PrepareDestinationAccess, and disposed either after
            // the machine loop or in the exception handler.
            Impersonation impersonation = null;
            try
            {
                InitializeRun();
                // Holds the most recent per-machine error. A failing machine is skipped with
                // continue so later machines still run, but any non-empty value makes the run end
                // as a failure.
                string errorMessage = "";

                Logging.LogMessage("Starting connect and backup operation", LogMessageType.Normal);
                // The same base URL is later passed to ParseDatastoreString, which builds each
                // file's download URL from it.
                string url = "https://" + CommandLine.Parameters.VMwareHostname + "/sdk";
                string username = CommandLine.Parameters.Username;
                string password = CommandLine.Parameters.Password;
                Logging.LogMessage("VMware URL is \"" + url + "\" and username \"" + username + "\"", LogMessageType.Normal);
                Logging.LogMessage("Name of the selected virtual machine(s) is \"" + CommandLine.Parameters.VirtualMachineName + "\"", LogMessageType.Normal);
                Logging.LogMessage("Name of the selected disk(s) is \"" + CommandLine.Parameters.DiskName + "\"", LogMessageType.Normal);

                // Connect to the host
                Console.WriteLine("ESX_OP_CONN|" + CommandLine.Parameters.VMwareHostname);
                Logging.LogMessage("Connecting to VMware's web service", LogMessageType.Normal);
                string connectionInfo;
                // A connection failure throws into the outer catch while service is still null, so
                // no disconnect is attempted there.
                service = VmwareAccess.Connect(url, username, password, out connectionInfo);
                Logging.LogMessage("Connected!", LogMessageType.Normal);
                Console.WriteLine("ESX_OP_CNOK|" + connectionInfo);

                List<string> virtualMachineNames = CommandLine.Parameters.VirtualMachineNames;
                int vmCount = virtualMachineNames.Count;
                Logging.LogMessage("There are " + vmCount + " virtual machines to back up.", LogMessageType.Normal);

                int vmIndex = 0;
                bool downloadFailed = false;
                bool destinationFailed = false;
                // destinationPrepared makes PrepareDestinationAccess run once per run rather than
                // once per machine, and only when a configuration file is actually about to be
                // downloaded.
                bool destinationPrepared = false;

                foreach (string vmName in virtualMachineNames)
                {
                    vmIndex++;
                    // Reset from the parameter for every machine; the file loops below add the
                    // trailing separator to it.
                    string destinationPath = CommandLine.Parameters.DestinationPath;
                    Logging.LogMessage("Backing up virtual machine " + vmIndex + "/" + vmCount + ": " + vmName, LogMessageType.Normal);
                    Console.WriteLine("ESX_OP_BKVM|" + destinationPath + "|" + vmName);

                    int vmId = VmwareAccess.GetVirtualMachineIdFromName(service, vmName);
                    // Any non-positive id is treated as not found.
                    if (vmId <= 0)
                    {
                        errorMessage = "Virtual machine \"" + vmName + "\" was not found, please check its name.";
                        Console.WriteLine("ESX_OP_VMNF|" + vmName);
                        continue;
                    }

                    Logging.LogMessage("Got the virtual machine id of " + vmId, LogMessageType.Normal);
                    // Abort checks sit between the remote steps. A break leaves the machine loop,
                    // and the block after the loop then removes any pending snapshot and sets the
                    // aborted status.
                    if (AbortManager.ShouldAbortNow)
                        break;

                    ObjectContent[] vmInformation = VmwareAccess.GetVirtualMachineInformation(service, vmId);
                    Logging.LogMessage("Got virtual machine information objects", LogMessageType.Normal);
                    Logging.DumpObjectContent(vmInformation);

                    bool excludeIndependentDisks = CommandLine.Parameters.ExcludeIndependentDisks;
                    // basicInfo drives the independent-disk rules: the check below, the file count
                    // and the kind of second snapshot.
                    VirtualMachineBasicInfo basicInfo = VmwareAccess.ParseVirtualMachineInformation(vmInformation);

                    // A running machine with independent disks cannot be snapshotted
                    if (basicInfo.HasIndependentDisks && basicInfo.IsOn && CommandLine.Parameters.TakeSnapshot && !excludeIndependentDisks)
                    {
                        errorMessage = "Virtual machine \"" + vmName + "\" has independent disks so it's not possibile to take a snapshot for the backup while it is running";
                        Console.WriteLine("ESX_OP_VMID|" + vmName);
                        continue;
                    }

                    // configDatastore stays empty unless a .vmx file is seen during the
                    // configuration pass.
                    bool vmStopped = false;
                    string configDatastore = "";

                    // vmStopped holds the stop call's result. It is passed to every download and
                    // decides whether the machine is restarted after the downloads.
                    if (CommandLine.Parameters.StopVmBeforeBackup)
                        vmStopped = VmwareAccess.StopVirtualMachine(service, vmId);

                    if (CommandLine.Parameters.TakeSnapshot)
                    {
                        Console.WriteLine("ESX_OP_SNAP");
                        Logging.LogMessage("Taking a SNAPSHOT now (configuration files)...", LogMessageType.Normal);
                        // The first snapshot passes false. snapshotVmId is set right after it, so
                        // an early exit still leads to snapshot removal.
                        VmwareAccess.TakeSnapshot(service, vmId, false);
                        snapshotVmId = vmId;
                        Logging.LogMessage("Snapshot successfully taken", LogMessageType.Normal);
                        if (AbortManager.ShouldAbortNow)
                            break;
                    }

                    // Configuration files
                    ObjectContent[] configInformation = VmwareAccess.GetVirtualMachineInformation(service, vmId);
                    Logging.LogMessage("Got virtual machine information objects", LogMessageType.Normal);
                    Logging.DumpObjectContent(configInformation);

                    // The information is fetched again after the optional snapshot instead of
                    // reusing vmInformation, and only its first object is read. An empty result
                    // throws and ends the run through the outer catch.
                    List<string> configPaths = VmwareAccess.GetVirtualMachinePathsFromLayoutObject(configInformation[0], false);
                    List<string> downloadedConfigFiles = new List<string>();
                    string downloadError = "";

                    foreach (string configPath in configPaths)
                    {
                        if (AbortManager.ShouldAbortNow)
                            break;

                        string datacenter, datastore, filename, fileUrl;
                        VmwareAccess.ParseDatastoreString(url, configPath, configPaths, out datacenter, out datastore, out filename, out fileUrl);
                        Logging.LogMessage("Found a file: " + configPath + "\r\nDatacenter = " + datacenter + "\r\nDatastore = " + datastore + "\r\nFilename = " + filename + "\r\nURL = " + fileUrl, LogMessageType.Normal);

                        // The .vmx file's datastore becomes the reference for naming disk files
                        // that are kept on other datastores.
                        if (filename.EndsWith(".vmx"))
                            configDatastore = datastore;

                        // This pass fetches only files that pass ShouldDownloadFile and are
                        // neither .vmdk nor .log. For example, machine.vmx is downloaded here,
                        // machine.vmdk waits for the disk pass, and vmware.log is skipped in both
                        // passes.
                        if (!(ShouldDownloadFile(vmName, filename) && !filename.EndsWith(".vmdk") && !filename.EndsWith(".log")))
                        {
                            Logging.LogMessage("Skipping file \"" + filename + "\", does not match given filter (downloading configuration files)", LogMessageType.Normal);
                            continue;
                        }

                        Logging.LogMessage("Downloading file, user's download path is \"" + destinationPath + "\"", LogMessageType.Normal);
                        destinationPath = AppendDirectorySeparator(destinationPath);
                        // With destination D:\Backup and machine vm1, the separator is added once,
                        // giving D:\Backup\vm1\vm1.vmx.
                        string localPath = destinationPath + vmName + Path.DirectorySeparatorChar + filename;
                        Logging.LogMessage("Local destination path is \"" + localPath + "\"", LogMessageType.Normal);

                        if (!destinationPrepared)
                        {
                            // Runs before the first folder is created, so folder creation comes
                            // after impersonation and share authentication.
                            impersonation = PrepareDestinationAccess(destinationPath);
                            destinationPrepared = true;
                        }

                        try
                        {
                            // The result of MakeSurePathExists is only logged; the directory check
                            // that follows decides success. On failure the code records error
                            // 001UWP, sets destinationFailed and leaves this loop, and the check
                            // after the loop then leaves the machine loop as well.
                            if (Utilities.MakeSurePathExists(localPath))
                                Logging.LogMessage("Created folder(s) for destination path", LogMessageType.Debug);

                            if (!Directory.Exists(Path.GetDirectoryName(localPath)))
                                throw new Exception("Destination folder doesn't exists and cannot be created");
                        }
                        catch (Exception exc)
                        {
                            errorMessage = "#ERROR creating destination path: " + exc.Message + " (" + Marshal.GetLastWin32Error() + ")";
                            Logging.LogMessage(errorMessage, LogMessageType.Normal);
                            Logging.SetFailureStatus(exc.Message + " (" + Marshal.GetLastWin32Error() + ")");
                            Logging.SetErrorID("001UWP");
                            destinationFailed = true;
                            break;
                        }

                        downloadError = "";
                        // Only a positive size counts as success. A failure is reported and
                        // flagged, but the loop continues with the next file.
                        long fileSize = DownloadWithRetry(fileUrl, localPath, username, password, vmStopped, service, ref downloadError);
                        if (fileSize > 0)
                        {
                            Console.WriteLine("ESX_OP_DLOK|" + localPath + "|" + configPath + "|" + datacenter + "|" + datastore);
                            Logging.LogMessage("Virtual machine configuration file downloaded, total size is " + fileSize + " bytes", LogMessageType.Normal);
                        }
                        else
                        {
                            Logging.SetFailureStatus("There was an error downloading " + fileUrl + " to " + localPath + ": " + downloadError);
                            Console.WriteLine("ESX_OP_DLER|" + localPath + "|" + downloadError + " (" + fileUrl + ")");
                            downloadFailed = true;
                        }

                        // The name is recorded whether or not the download succeeded, so the disk
                        // pass never fetches it a second time.
                        downloadedConfigFiles.Add(filename);
                    }

                    if (destinationFailed)
                        break;

                    // Disk files
                    ObjectContent[] diskInformation = VmwareAccess.GetVirtualMachineInformation(service, vmId);
                    Logging.LogMessage("Got virtual machine information objects", LogMessageType.Normal);
                    Logging.DumpObjectContent(diskInformation);

                    bool downloadFlatDiskFile = CommandLine.Parameters.DownloadFlatDiskFile;
                    // Read a third time, after the configuration downloads. The
                    // DownloadFlatDiskFile option is forwarded here, whereas the configuration
                    // pass passed false.
                    List<string> diskPaths = VmwareAccess.GetVirtualMachinePathsFromLayoutObject(diskInformation[0], downloadFlatDiskFile);
                    Logging.LogMessage("Found " + diskPaths.Count + " path(s) to process.", LogMessageType.Normal);

                    List<string> deltaDisks = new List<string>();
                    foreach (string diskPath in diskPaths)
                    {
                        // A path that ends in a dash and six digits gets a companion delta name:
                        // [ds1] vm/vm-000001.vmdk adds [ds1] vm/vm-000001-delta.vmdk. These names
                        // are appended after the originals, so they are processed last.
                        if (Regex.IsMatch(diskPath, "^.*-\\d{6}\\.vmdk$"))
                            deltaDisks.Add(diskPath.Replace(".vmdk", "-delta.vmdk"));
                    }
                    diskPaths.AddRange(deltaDisks);
                    Logging.LogMessage("Delta disks added. Now " + diskPaths.Count + " path(s) to process.", LogMessageType.Normal);

                    // fileCount counts every path except .log files and, when exclusion is on,
                    // independent disks. It does not apply the disk name filter and does not skip
                    // files already fetched in the configuration pass.
                    int fileCount = 0;
                    foreach (string diskPath in diskPaths)
                    {
                        if (diskPath.EndsWith(".log"))
                            continue;

                        bool excluded = excludeIndependentDisks && basicInfo.HasIndependentDisks
                            && diskPath.EndsWith(".vmdk") && IsIndependentDisk(basicInfo, diskPath);
                        if (!excluded)
                            fileCount++;
                    }
                    Console.WriteLine("ESX_OP_FNUM|" + fileCount);

                    if (CommandLine.Parameters.TakeSnapshot)
                    {
                        Console.WriteLine("ESX_OP_SNAP");
                        Logging.LogMessage("Taking a SNAPSHOT now (Disk files) ...", LogMessageType.Normal);
                        // fullSnapshot is false only when the machine has independent disks and
                        // they are excluded; in every other case it is true.
                        bool fullSnapshot = !(basicInfo.HasIndependentDisks && excludeIndependentDisks);
                        // The disk list above was read before this snapshot, so the downloads use
                        // the paths that were listed at that point.
                        VmwareAccess.TakeSnapshot(service, vmId, fullSnapshot);
                        snapshotVmId = vmId;
                        Logging.LogMessage("Snapshot successfully taken", LogMessageType.Normal);
                        if (AbortManager.ShouldAbortNow)
                            break;
                    }

                    foreach (string diskPath in diskPaths)
                    {
                        if (AbortManager.ShouldAbortNow)
                            break;

                        string datacenter, datastore, filename, fileUrl;
                        VmwareAccess.ParseDatastoreString(url, diskPath, diskPaths, out datacenter, out datastore, out filename, out fileUrl);
                        Logging.LogMessage("Found a file: " + diskPath + "\r\nDatacenter = " + datacenter + "\r\nDatastore = " + datastore + "\r\nFilename = " + filename + "\r\nURL = " + fileUrl, LogMessageType.Normal);

                        // A disk-pass file is fetched only if it passes the name filter, was not
                        // already handled as a configuration file and is not a .log file.
                        bool shouldDownload = ShouldDownloadFile(vmName, filename) && !downloadedConfigFiles.Contains(filename) && !filename.EndsWith(".log");
                        // IsIndependentDisk reads basicInfo.IndependentDisks, so that list must be
                        // non-null whenever independent disks are excluded.
                        if (excludeIndependentDisks && filename.EndsWith(".vmdk") && IsIndependentDisk(basicInfo, diskPath))
                        {
                            shouldDownload = false;
                            Logging.LogMessage("#WARNING: Independent Disk Excluded \"" + diskPath + "\"", LogMessageType.Debug);
                        }

                        if (!shouldDownload)
                        {
                            Logging.LogMessage("Skipping file \"" + filename + "\", does not match given filter", LogMessageType.Normal);
                            continue;
                        }

                        Logging.LogMessage("Downloading file, user's download path is \"" + destinationPath + "\"", LogMessageType.Normal);
                        destinationPath = AppendDirectorySeparator(destinationPath);
                        string localPath = destinationPath + vmName + Path.DirectorySeparatorChar + filename;
                        // A file on a datastore other than the .vmx's gets the sanitized datastore
                        // name as a prefix. With configDatastore ds1, datastore ds2 and file
                        // vm.vmdk, the path ends in vm1\ds2 - vm.vmdk, so files with the same name
                        // on different datastores get different local names.
                        if (configDatastore != "" && datastore != "" && datastore != configDatastore)
                            localPath = destinationPath + vmName + Path.DirectorySeparatorChar + Utilities.ReplaceFileSystemInvalidChards(datastore) + " - " + filename;
                        Logging.LogMessage("Local destination path is \"" + localPath + "\"", LogMessageType.Normal);

                        if (Utilities.MakeSurePathExists(localPath))
                            Logging.LogMessage("Created folder(s) for destination path", LogMessageType.Debug);

                        downloadError = "";
                        long fileSize = DownloadWithRetry(fileUrl, localPath, username, password, vmStopped, service, ref downloadError);
                        if (fileSize > 0)
                        {
                            Console.WriteLine("ESX_OP_DLOK|" + localPath + "|" + diskPath + "|" + datacenter + "|" + datastore);
                            Logging.LogMessage("Virtual machine disk file downloaded, total size is " + fileSize + " bytes", LogMessageType.Normal);
                        }
                        else
                        {
                            Logging.SetFailureStatus("There was an error downloading " + fileUrl + " to " + localPath + ": " + downloadError);
                            Console.WriteLine("ESX_OP_DLER|" + localPath + "|" + downloadError + " (" + fileUrl + ")");
                            downloadFailed = true;
                        }
                    }

                    Logging.LogMessage("Download operations are now complete for VM \"" + vmName + "\"", LogMessageType.Normal);

                    // The machine is restarted only if this run stopped it and the restart option
                    // is set.
                    if (CommandLine.Parameters.RestartAfterBackup && vmStopped)
                        VmwareAccess.StartVirtualMachine(service, vmId);

                    Logging.LogMessage("Removing snapshots (#1)", LogMessageType.Normal);
                    Console.WriteLine("ESX_OP_RESN");
                    // Snapshots are removed after each machine even when TakeSnapshot is off.
                    // Clearing snapshotVmId afterwards keeps the cleanup below from removing them
                    // a second time.
                    VmwareAccess.RemoveAllSnapshots(service, vmId);
                    snapshotVmId = -1;

                    Console.WriteLine("ESX_OP_BKFD|" + destinationPath + "|" + vmName);
                    Logging.LogMessage("Virtual machine backup finished (" + destinationPath + vmName + ")", LogMessageType.Normal);
                }

                Logging.LogMessage("All VMs have now been processed", LogMessageType.Normal);

                try
                {
                    // Impersonation ends only after all machines have been processed, and any
                    // exception from Dispose is ignored.
                    if (impersonation != null)
                        impersonation.Dispose();
                }
                catch
                {
                }

                // Cleanup after an abort, a recorded error or a failure status. A pending snapshot
                // is removed first; then a recorded error sets the failure status with
                // errorMessage, and otherwise the run is marked aborted.
                if (AbortManager.ShouldAbortNow || errorMessage != "" || Logging.Status == ApplicationStatus.Failure)
                {
                    if (snapshotVmId > 0)
                    {
                        Logging.LogMessage("Removing snapshots (#2)", LogMessageType.Normal);
                        Console.WriteLine("ESX_OP_RESN");
                        VmwareAccess.RemoveAllSnapshots(service, snapshotVmId);
                        snapshotVmId = -1;
                    }

                    if (errorMessage != "" || Logging.Status == ApplicationStatus.Failure)
                    {
                        Logging.LogMessage("Error detected!", LogMessageType.Normal);
                        if (errorMessage != "")
                            Logging.SetFailureStatus(errorMessage);
                    }
                    else
                    {
                        Logging.LogMessage("Abort command detected!", LogMessageType.Normal);
                        Console.WriteLine("ESX_OP_CANC");
                        Logging.SetAbortedStatus();
                    }
                }
                else if (!downloadFailed)
                {
                    Logging.SetSuccessStatus();
                }

                Console.WriteLine("ESX_OP_DISC");
                // Reached on both the success path and the failure path. Only an exception skips
                // it and uses the guarded disconnect in the catch block instead.
                VmwareAccess.Disconnect(service);
                Logging.LogMessage("Disconnected from VMware", LogMessageType.Normal);
                Console.WriteLine();

                if (AbortManager.ShouldAbortNow || errorMessage != "" || Logging.Status == ApplicationStatus.Failure)
                    return false;

                return true;
            }
            catch (Exception exc)
            {
                // The inner exception's message is appended, giving for example "outer text
                // Details: inner text".
                string message = exc.Message;
                if (exc.InnerException != null)
                    message = message + " Details: " + exc.InnerException.Message;

                Logging.SetFailureStatus(message);
                Console.WriteLine("ESX_OP_EXCE|" + message);

                // The impersonation, the snapshot and the session are released as after the loop.
                try
                {
                    if (impersonation != null)
                        impersonation.Dispose();
                }
                catch
                {
                }
                // snapshotVmId is still set if the exception came between taking a snapshot and
                // removing it.
                if (snapshotVmId > 0)
                {
                    Console.WriteLine("ESX_OP_RESN");
                    VmwareAccess.RemoveAllSnapshots(service, snapshotVmId);
                }
                // Disconnect errors are ignored so that the method still returns false.
                try
                {
                    if (service != null)
                        VmwareAccess.Disconnect(service);
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Adds the platform separator only when it is missing, so repeated calls leave a path
        /// unchanged: D:\Backup becomes D:\Backup\, which stays the same on the next call.
        /// </summary>
        private static string AppendDirectorySeparator(string path)
        {
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                path = path + Path.DirectorySeparatorChar.ToString();
            return path;
        }

        /// <summary>
        /// A path matches if it is listed directly or, for a flat extent, under its descriptor
        /// name: [ds] vm/vm-flat.vmdk is also looked up as [ds] vm/vm.vmdk.
        /// </summary>
        private static bool IsIndependentDisk(VirtualMachineBasicInfo basicInfo, string diskPath)
        {
            return basicInfo.IndependentDisks.Contains(diskPath)
                || basicInfo.IndependentDisks.Contains(diskPath.Replace("-flat.vmdk", ".vmdk"));
        }

        /// <summary>
        /// Downloads a file, trying once more after a short pause when the first attempt fails
        /// </summary>
        private static long DownloadWithRetry(string fileUrl, string localPath, string username, string password, bool vmStopped, VimService service, ref string downloadError)
        {
            // A retry happens only when the first attempt returned 0 with a non-empty error and no
            // abort is pending. An aborted download returns 0 with an empty error, so it is never
            // retried. The pause is 3000 ms, and the second result is returned unchecked.
            long fileSize = WebDownloader.DownloadFile(fileUrl, localPath, username, password, vmStopped, service, ref downloadError);
            if (fileSize == 0 && downloadError != "" && !AbortManager.ShouldAbortNow)
            {
                Thread.Sleep(3000);
                fileSize = WebDownloader.DownloadFile(fileUrl, localPath, username, password, vmStopped, service, ref downloadError);
            }
            return fileSize;
        }

        /// <summary>
        /// Impersonates the configured user and authenticates to the destination share, if credentials were given
        /// </summary>
        private static Impersonation PrepareDestinationAccess(string destinationPath)
        {
            Impersonation impersonation = null;

            // Impersonation is set up only when both the user and the password are non-empty. A
            // user given as dom\name is split into domain dom and user name, a user without a
            // backslash keeps an empty domain, and for a\b\c only a and b are used.
            string domain = "";
            string impersonationUser = CommandLine.Parameters.IMPUsername;
            string impersonationPassword = CommandLine.Parameters.IMPPassword;
            if (impersonationUser != "" && impersonationPassword != "")
            {
                Logging.LogMessage("Performing impersonation of user: " + impersonationUser, LogMessageType.Normal);
                try
                {
                    if (impersonationUser.IndexOf('\\') != -1)
                    {
                        domain = impersonationUser.Split('\\')[0];
                        impersonationUser = impersonationUser.Split('\\')[1];
                    }
                }
                catch
                {
                }
                impersonation = new Impersonation(domain, impersonationUser, impersonationPassword);
            }

            // Share authentication also requires both values to be non-empty, and it does not
            // depend on impersonation.
            string networkUser = CommandLine.Parameters.NETUsername;
            string networkPassword = CommandLine.Parameters.NETPassword;
            if (networkUser != "" && networkPassword != "")
            {
                Logging.LogMessage("Network authentication ...", LogMessageType.Normal);
                NETRESOURCE resource = new NETRESOURCE();
                resource.dwType = ResourceType.RESOURCETYPE_ANY;
                resource.lpLocalName = null;
                // The last character is dropped, which relies on the caller passing a path that
                // ends with a separator: \\server\share\ becomes \\server\share.
                resource.lpRemoteName = destinationPath.Remove(destinationPath.Length - 1);
                resource.lpProvider = null;

                // A non-zero result is only logged, and the backup continues.
                int result = WNetAddConnection2(resource, networkPassword, networkUser, 0);
                if (result != 0)
                    Logging.LogMessage("Error in network authentication to " + resource.lpRemoteName + ": " + result.ToString(), LogMessageType.Normal);
                else
                    Logging.LogMessage("Network authentication done correctly", LogMessageType.Normal);
            }

            // Returns null when no impersonation was requested; the caller disposes a non-null
            // result.
            return impersonation;
        }

        /// <summary>
        /// Only files that IsVirtualMachineDiskFileButNotFlatFile accepts are filtered, and only
        /// when DiskName is set and yields a non-empty value for this machine; every other file is
        /// allowed. Filters are separated by ^ and compared case-insensitively with the name from
        /// GetFilenameFromFullDiskName. The result is true on the first match and false if none
        /// match. For filters disk1^Disk2 and a file whose name gives disk2, disk1 first sets
        /// false, then Disk2 matches and the result is true.
        /// </summary>
        internal static bool ShouldDownloadFile(string virtualMachineName, string filename)
        {
            bool shouldDownload = true;

            if (VmwareAccess.IsVirtualMachineDiskFileButNotFlatFile(filename))
            {
                Logging.LogMessage("Testing filtering against file \"" + filename + "\"", LogMessageType.Normal);

                if (!string.IsNullOrEmpty(CommandLine.Parameters.DiskName))
                {
                    Logging.LogMessage("Testing if disk name parameter(s) match current file \"" + filename + "\"", LogMessageType.Normal);
                    string diskNames = CommandLine.GetDiskNamesForVirtualMachine(virtualMachineName);

                    if (!string.IsNullOrEmpty(diskNames))
                    {
                        // RemoveEmptyEntries drops empty pieces, so a^^b gives two filters. If
                        // only separators are given, no filter remains and the file is allowed.
                        string[] filters = diskNames.Split(new string[] { "^" }, StringSplitOptions.RemoveEmptyEntries);
                        Logging.LogMessage("Found " + filters.Length + " disk name filter values for this virtual machine", LogMessageType.Normal);

                        foreach (string filter in filters)
                        {
                            string lowerFilter = filter.ToLower();
                            if (VmwareAccess.GetFilenameFromFullDiskName(filename).ToLower() == lowerFilter)
                            {
                                Logging.LogMessage("Found a match with disk \"" + filter + "\"", LogMessageType.Debug);
                                shouldDownload = true;
                                break;
                            }

                            Logging.LogMessage("No match for disk \"" + filter + "\"", LogMessageType.Debug);
                            shouldDownload = false;
                        }
                    }
                }
            }

            return shouldDownload;
        }

        /// <summary>
        /// Connects, asks VmwareAccess to fill the VirtualMachineInfo lists and prints each machine
        /// name between ESX_OP_LIST and ESX_OP_DISC. On an exception it only records the failure
        /// status and returns false.
        /// </summary>
        internal static bool ListVirtualMachines()
        {
            try
            {
                InitializeRun();
                Logging.LogMessage("Starting connect and virtual machine list operation", LogMessageType.Normal);
                string url = "https://" + CommandLine.Parameters.VMwareHostname + "/sdk";
                string username = CommandLine.Parameters.Username;
                string password = CommandLine.Parameters.Password;
                Logging.LogMessage("VMware URL is \"" + url + "\" and username \"" + username + "\"", LogMessageType.Normal);

                Console.WriteLine("ESX_OP_CONN");
                Logging.LogMessage("Connecting to VMware's web service", LogMessageType.Normal);
                string connectionInfo;
                VimService service = VmwareAccess.Connect(url, username, password, out connectionInfo);
                Logging.LogMessage("Connected!", LogMessageType.Normal);

                Console.WriteLine("ESX_OP_LIST");
                VmwareAccess.GetVirtualMachineListFromHost(service);
                // The names list stays null if no machine was added, and then nothing is printed.
                if (VirtualMachineInfo.VirtualMachineNames != null)
                {
                    foreach (string vmName in VirtualMachineInfo.VirtualMachineNames)
                    {
                        // With -detailed: "name|on|disk|size|disk|size..."
                        string line = vmName;
                        VirtualMachineBasicInfo info = null;
                        // Details are matched by Name and are appended only when detailed info is
                        // requested; a machine without a matching record prints just its name.
                        // Example: vm1|on|disk1|1048576|disk2|2097152. DiskSizes needs at least as
                        // many entries as DiskNames.
                        if (CommandLine.Parameters.GetDetailedVMInfo && VirtualMachineInfo.VirtualMachineBasicInfos != null)
                            info = VirtualMachineInfo.VirtualMachineBasicInfos.Find(basicInfo => basicInfo.Name == vmName);
                        if (info != null)
                        {
                            line += info.IsOn ? "|on" : "|off";
                            for (int i = 0; i < info.DiskNames.Count; i++)
                                line += "|" + info.DiskNames[i] + "|" + info.DiskSizes[i];
                        }
                        Console.WriteLine(line);
                    }
                }
                Logging.LogMessage("Virtual machine listing operations are now complete.", LogMessageType.Normal);

                Console.WriteLine("ESX_OP_DISC");
                VmwareAccess.Disconnect(service);
                Logging.LogMessage("Disconnected from VMware", LogMessageType.Normal);
                Logging.SetSuccessStatus();
                return true;
            }
            catch (Exception exc)
            {
                string message = exc.Message;
                if (exc.InnerException != null)
                    message = message + " Details: " + exc.InnerException.Message;

                Logging.SetFailureStatus(message);
                return false;
            }
        }

        /// <summary>
        /// Declared as a class with sequential layout, so it is marshaled by reference to
        /// WNetAddConnection2. The fields must stay in their declared order to match the native
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// These enums carry the Windows networking constant values; the shown code sets only
        /// RESOURCETYPE_ANY.
        /// </summary>
        public enum ResourceDisplayType
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0,
            RESOURCEDISPLAYTYPE_DOMAIN = 1,
            RESOURCEDISPLAYTYPE_SERVER = 2,
            RESOURCEDISPLAYTYPE_SHARE = 3,
            RESOURCEDISPLAYTYPE_FILE = 4,
            RESOURCEDISPLAYTYPE_GROUP = 5,
            RESOURCEDISPLAYTYPE_NETWORK = 6,
            RESOURCEDISPLAYTYPE_ROOT = 7,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 8,
            RESOURCEDISPLAYTYPE_DIRECTORY = 9,
            RESOURCEDISPLAYTYPE_TREE = 10,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 11
        }

        public enum ResourceScope
        {
            RESOURCE_CONNECTED = 1,
            RESOURCE_GLOBALNET = 2,
            RESOURCE_REMEMBERED = 3,
            RESOURCE_RECENT = 4,
            RESOURCE_CONTEXT = 5
        }

        public enum ResourceType
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1,
            RESOURCETYPE_PRINT = 2,
            RESOURCETYPE_RESERVED = 3
        }

        public enum ResourceUsage
        {
            RESOURCEUSAGE_CONNECTABLE = 1,
            RESOURCEUSAGE_CONTAINER = 2,
            RESOURCEUSAGE_NOLOCALDEVICE = 4,
            RESOURCEUSAGE_SIBLING = 8,
            RESOURCEUSAGE_ATTACHED = 16,
            RESOURCEUSAGE_ALL = 19
        }
    }
}
