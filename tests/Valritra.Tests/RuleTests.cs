/*
 * Checks the rules the jobs rest on without any host. Bad command lines go through RunProgram. The
 * disk filter is tested after CommandLine.Parse stores its state. Datastore strings are turned
 * into download URLs, and a layout object's paths are expanded.
 */
using Valritra;

namespace Valritra.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, without a host.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Each line is split on spaces, and "" gives an empty argument array. The cases are an
        /// unknown command, an unknown flag, a flag with no value, a missing host, and a backup
        /// with no destination.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("restore -host h -user u")]
        [InlineData("list -host h -user u -verbose")]
        [InlineData("list -host h -user")]
        [InlineData("list -user u")]
        [InlineData("backup -host h -user u -vm a")]
        public void ABadCommandLinePrintsTheUsageAndFails(string commandLine)
        {
            var (exitCode, output) = HostFixture.RunProgram(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal((int)ApplicationStatus.Failure, exitCode);
            Assert.StartsWith("Usage:", output);
        }

        [Fact]
        public void DiskFiltersApplyToTheirOwnMachineAndOnlyToDescriptors()
        {
            // The empty name between "||" is dropped, so web01 pairs with a.vmdk^B.vmdk and DB01
            // with c.vmdk, while app01 has no group.
            CommandLine.Parse(new[] { "backup", "-host", "h", "-user", "u", "-vm", "web01||DB01|app01", "-destination", "d", "-disk", "a.vmdk^B.vmdk|c.vmdk" });

            // Machine and disk names match regardless of case.
            Assert.True(VmwareBackup.ShouldDownloadFile("WEB01", "b.vmdk"));
            Assert.False(VmwareBackup.ShouldDownloadFile("web01", "c.vmdk"));
            // Flat extents and .vmx files pass whatever the filter says; only descriptors are
            // checked.
            Assert.True(VmwareBackup.ShouldDownloadFile("web01", "c-flat.vmdk"));
            Assert.True(VmwareBackup.ShouldDownloadFile("web01", "web01.vmx"));
            Assert.True(VmwareBackup.ShouldDownloadFile("db01", "c.vmdk"));
            Assert.False(VmwareBackup.ShouldDownloadFile("db01", "a.vmdk"));
            // A machine with no disk group downloads every disk.
            Assert.True(VmwareBackup.ShouldDownloadFile("app01", "any.vmdk"));
        }

        [Fact]
        public void DatastoreStringsGiveTheFileUrlAndBareNamesTakeTheFolderOfAnotherPath()
        {
            List<string> paths = new List<string> { "web01.vmx", "[datastore1] web01/web01.nvram", "[datastore2] web01/web01_1.vmdk" };

            // The bare "web01.vmx" takes its datastore and folder from the first bracketed path in
            // the list. The URL keeps the SDK URL's scheme, host and port, with /folder/ plus the
            // path and dcPath and dsName query values.
            VmwareAccess.ParseDatastoreString("https://h:8443/sdk", "web01.vmx", paths, out string datacenter, out string datastore, out string filename, out string fileUrl);
            Assert.Equal(("ha-datacenter", "datastore1", "web01.vmx", "https://h:8443/folder/web01/web01.vmx?dcPath=ha-datacenter&dsName=datastore1"), (datacenter, datastore, filename, fileUrl));

            VmwareAccess.ParseDatastoreString("https://h:8443/sdk", paths[2], paths, out datacenter, out datastore, out filename, out fileUrl);
            Assert.Equal(("datastore2", "web01_1.vmdk", "https://h:8443/folder/web01/web01_1.vmdk?dcPath=ha-datacenter&dsName=datastore2"), (datastore, filename, fileUrl));
        }

        [Fact]
        public void LayoutPathsAddTheVmxAndFlatExtentsOnceEach()
        {
            VirtualMachineFileLayout layout = new VirtualMachineFileLayout
            {
                configFile = new[] { "[ds] vm/vm.nvram", "[ds] vm/vm.vmsd" },
                disk = new[]
                {
                    new VirtualMachineFileLayoutDiskLayout { diskFile = new[] { "[ds] vm/vm-000001.vmdk", "[ds] vm/vm.vmdk" } },
                    new VirtualMachineFileLayoutDiskLayout { diskFile = new[] { "[ds] vm/vm.vmdk" } }
                },
                logFile = new[] { "[ds] vm/vmware.log" }
            };
            ObjectContent content = new ObjectContent { propSet = new[] { new DynamicProperty { name = "layout", val = layout } } };

            // Configuration files come first, then the derived vm.vmx, then each disk file once,
            // with vm-flat.vmdk after vm.vmdk but not after the delta descriptor, then the logs.
            Assert.Equal(new[] { "[ds] vm/vm.nvram", "[ds] vm/vm.vmsd", "[ds] vm/vm.vmx", "[ds] vm/vm-000001.vmdk", "[ds] vm/vm.vmdk", "[ds] vm/vm-flat.vmdk", "[ds] vm/vmware.log" },
                VmwareAccess.GetVirtualMachinePathsFromLayoutObject(content, true));
            // With false, no flat extent is added.
            Assert.DoesNotContain("[ds] vm/vm-flat.vmdk", VmwareAccess.GetVirtualMachinePathsFromLayoutObject(content, false));
        }
    }
}
