/*
 * Each test runs one command through HostFixture.Run against the host that IClassFixture shares
 * across the whole class. It then checks the exit code against ApplicationStatus, the ESX_OP_
 * marker lines the program prints, and the files written under a destination folder or
 * Valritra.log in the test output directory. xUnit makes a new instance for every test, so each
 * test gets its own destination, which Dispose removes.
 */
using Valritra;

namespace Valritra.Tests
{
    /// <summary>
    /// One test a job of the program, run as its users run it against the stand-in host.
    /// </summary>
    public class JobTests : IClassFixture<HostFixture>, IDisposable
    {
        private readonly HostFixture _host;
        /// <summary>
        /// A new path for every test instance, created by the program only when a backup writes to
        /// it.
        /// </summary>
        private readonly string _destination = Path.Combine(Path.GetTempPath(), "valritra-backup-" + Guid.NewGuid().ToString("N"));

        public JobTests(HostFixture host)
        {
            _host = host;
        }

        public void Dispose()
        {
            if (Directory.Exists(_destination))
                Directory.Delete(_destination, true);
        }

        /// <summary>
        /// Returns the lines strictly between ESX_OP_LIST and ESX_OP_DISC. For example, [...,
        /// "ESX_OP_LIST", "app01", "db01", "ESX_OP_DISC"] gives app01 and db01. If ESX_OP_DISC is
        /// absent, the end index is -1 and the range throws.
        /// </summary>
        private string[] Listed(string output)
        {
            string[] lines = HostFixture.Lines(output);
            int list = Array.IndexOf(lines, "ESX_OP_LIST");
            return lines[(list + 1)..Array.IndexOf(lines, "ESX_OP_DISC")];
        }

        private string Saved(string vmName, string file)
        {
            return File.ReadAllText(Path.Combine(_destination, vmName, file));
        }

        [Fact]
        public void ListPrintsTheMachineNames()
        {
            var (exitCode, output) = _host.Run("LIST");

            Assert.Equal((int)ApplicationStatus.Success, exitCode);
            // Expects all five machines in ordinal name order, including empty01, which has no
            // disk.
            Assert.Equal(new[] { "app01", "db01", "empty01", "lost01", "web01" }, Listed(output));
        }

        [Fact]
        public void ListDetailedPrintsPowerStateDisksAndSizesAndLeavesOutMachinesWithoutDisks()
        {
            // Uses lower-case command and flag spellings, unlike LIST above.
            var (exitCode, output) = _host.Run("list", "-Detailed");

            Assert.Equal((int)ApplicationStatus.Success, exitCode);
            string[] listed = Listed(output);
            Assert.DoesNotContain(listed, line => line.StartsWith("empty01"));
            // Each entry is name|power state followed by path|size pairs. 15 and 20 are the byte
            // lengths of "db01 descriptor" and "db01_data descriptor" as written by the fixture.
            Assert.Contains("db01|on|[datastore1] db01/db01.vmdk|15|[datastore1] db01/db01-flat.vmdk|2000|[datastore1] db01/db01_data.vmdk|20|[datastore1] db01/db01_data-flat.vmdk|3000", listed);
            Assert.Contains("web01|off|[datastore1] web01/web01.vmdk|16|[datastore1] web01/web01-flat.vmdk|70000|[datastore2] web01/web01_1.vmdk|18|[datastore2] web01/web01_1-flat.vmdk|4096", listed);
        }

        [Fact]
        public void BackupCopiesConfigurationAndDisksIntoTheMachineFolder()
        {
            var (exitCode, output) = _host.Run("backup", "-vm", "web01", "-destination", _destination, "-flat");

            Assert.Equal((int)ApplicationStatus.Success, exitCode);
            // The marker carries the destination with a trailing separator, then the machine name.
            Assert.Contains("ESX_OP_BKFD|" + _destination + Path.DirectorySeparatorChar + "|web01", output);
            // Files from datastore2 get a "datastore2 - " prefix, and vmware.log is not copied.
            // Ordinal order puts 'd' before 'w', so the prefixed files come first.
            Assert.Equal(new[] { "datastore2 - web01_1-flat.vmdk", "datastore2 - web01_1.vmdk", "web01-flat.vmdk", "web01.nvram", "web01.vmdk", "web01.vmsd", "web01.vmx" },
                Directory.GetFiles(Path.Combine(_destination, "web01")).Select(Path.GetFileName).Order(StringComparer.Ordinal));
            Assert.Equal(new string('w', 70000), Saved("web01", "web01-flat.vmdk"));
            Assert.Equal(new string('x', 4096), Saved("web01", "datastore2 - web01_1-flat.vmdk"));
        }

        [Fact]
        public void BackupWithSnapshotRemovesTheSnapshotsItTook()
        {
            var (exitCode, output) = _host.Run("backup", "-vm", "web01", "-destination", _destination, "-snapshot", "-quiesce");

            Assert.Equal((int)ApplicationStatus.Success, exitCode);
            // Expects exactly two ESX_OP_SSOK lines on the console and two "removed correctly"
            // entries in the log.
            Assert.Equal(2, HostFixture.Lines(output).Count(line => line == "ESX_OP_SSOK"));
            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Valritra.log"));
            Assert.Equal(2, log.Split('\n').Count(line => line.Contains("removed correctly")));
            Assert.DoesNotContain("some snapshot cannot be removed", log);
        }

        [Fact]
        public void BackupWithStopAndRestartPowersTheMachineOffAndOnAgain()
        {
            var (exitCode, output) = _host.Run("backup", "-vm", "db01", "-destination", _destination, "-stop", "-restart");

            Assert.Equal((int)ApplicationStatus.Success, exitCode);
            string[] lines = HostFixture.Lines(output);
            // The power-off must come before the first completed download and the power-on after
            // the last.
            Assert.True(Array.IndexOf(lines, "ESX_OP_OFOK") < Array.FindIndex(lines, line => line.StartsWith("ESX_OP_DLOK")));
            Assert.True(Array.IndexOf(lines, "ESX_OP_ONOK") > Array.FindLastIndex(lines, line => line.StartsWith("ESX_OP_DLOK")));
        }

        [Fact]
        public void BackupPicksDisksPerMachineAndExcludesIndependentDisks()
        {
            // Machines and disk groups are both split on '|', and '^' separates the disks in a
            // group. db01 asks for DB01.vmdk and db01_data.vmdk, but db01_data is independent and
            // is excluded. web01 asks only for web01_1.vmdk, so web01.vmdk is not saved.
            var (exitCode, _) = _host.Run("backup", "-vm", "db01|web01", "-destination", _destination,
                "-disk", "DB01.vmdk^db01_data.vmdk|web01_1.vmdk", "-excludeindependent", "-snapshot");

            Assert.Equal((int)ApplicationStatus.Success, exitCode);
            Assert.True(File.Exists(Path.Combine(_destination, "db01", "db01.vmdk")));
            Assert.False(File.Exists(Path.Combine(_destination, "db01", "db01_data.vmdk")));
            Assert.True(File.Exists(Path.Combine(_destination, "web01", "datastore2 - web01_1.vmdk")));
            Assert.False(File.Exists(Path.Combine(_destination, "web01", "web01.vmdk")));
        }

        [Fact]
        public async Task CreatingTheAbortFileStopsARunningBackup()
        {
            string log = Path.Combine(AppContext.BaseDirectory, "Valritra.log");
            // Deleting the log first means the wait loop sees only this run's entries.
            File.Delete(log);
            Task<(int, string)> backup = Task.Run(() => _host.Run("backup", "-vm", "web01", "-destination", _destination, "-flat"));
            // Waits until the configuration file is logged as downloaded, or until the backup
            // ends, before creating the abort file.
            while (!backup.IsCompleted && !(File.Exists(log) && File.ReadAllText(log).Contains("configuration file downloaded")))
                Thread.Sleep(50);
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "abort"), "");

            var (exitCode, output) = await backup;
            // Called before the asserts so it runs even when one of them fails.
            AbortManager.ResetAbortFile();

            Assert.Equal((int)ApplicationStatus.Aborted, exitCode);
            Assert.Contains("ESX_OP_CANC", HostFixture.Lines(output));
            // The 70000-byte disk must not have been saved.
            Assert.False(File.Exists(Path.Combine(_destination, "web01", "web01-flat.vmdk")));
        }

        [Fact]
        public void RefusedAndMissingMachinesFailTheRun()
        {
            // db01 is the powered-on machine, asked for with -snapshot, and nothere does not
            // exist. Each gets its own marker, and the whole run fails.
            var (exitCode, output) = _host.Run("backup", "-vm", "db01|nothere", "-destination", _destination, "-snapshot");

            Assert.Equal((int)ApplicationStatus.Failure, exitCode);
            string[] lines = HostFixture.Lines(output);
            Assert.Contains("ESX_OP_VMID|db01", lines);
            Assert.Contains("ESX_OP_VMNF|nothere", lines);
            Assert.False(Directory.Exists(Path.Combine(_destination, "db01")));
        }

        [Fact]
        public void SnapshotDisksBringTheirDeltaFiles()
        {
            // No -flat flag is given, yet the delta file is still expected.
            var (exitCode, _) = _host.Run("backup", "-vm", "app01", "-destination", _destination);

            Assert.Equal((int)ApplicationStatus.Success, exitCode);
            Assert.Equal("delta", Saved("app01", "app01-000001-delta.vmdk"));
        }

        [Fact]
        public void AFailedDownloadFailsTheRun()
        {
            var (exitCode, output) = _host.Run("backup", "-vm", "lost01", "-destination", _destination);

            Assert.Equal((int)ApplicationStatus.Failure, exitCode);
            // The error marker starts with the local target path of the missing disk.
            Assert.Contains(HostFixture.Lines(output), line => line.StartsWith("ESX_OP_DLER|" + Path.Combine(_destination, "lost01", "lost01.vmdk")));
        }

        [Fact]
        public void AShareLoginThatCannotRunStopsTheBackupAndRemovesItsSnapshot()
        {
            // Supplying -netuser and -netpassword leads to an ESX_OP_EXCE failure, after which the
            // log must show the snapshot removed.
            var (exitCode, output) = _host.Run("backup", "-vm", "web01", "-destination", _destination, "-snapshot", "-netuser", "u", "-netpassword", "p");

            Assert.Equal((int)ApplicationStatus.Failure, exitCode);
            Assert.Contains(HostFixture.Lines(output), line => line.StartsWith("ESX_OP_EXCE|"));
            Assert.Contains("removed correctly", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Valritra.log")));
        }

        [Fact]
        public void AWrongPasswordFailsAtSignIn()
        {
            // This -password comes after the one Run supplies, and the host's refusal message is
            // printed as it was returned.
            var (exitCode, output) = _host.Run("backup", "-vm", "web01", "-destination", _destination, "-password", "wrong");

            Assert.Equal((int)ApplicationStatus.Failure, exitCode);
            Assert.Contains("ESX_OP_EXCE|Cannot complete login due to an incorrect user name or password.", HostFixture.Lines(output));
        }
    }
}
