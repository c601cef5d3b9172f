/*
 * Writes a small tree of datastore folders with machine configuration and disk files under a fresh
 * temp root, picks a free loopback port, starts EsxiHost.dll with dotnet to serve that root with
 * fixed credentials, and blocks until the port accepts connections. Tests then call Run or
 * RunProgram, which invoke the program's own entry point in this process and capture its console
 * output. Dispose kills the host and deletes the tree. Parallel test runs are turned off because
 * the console redirection and the static fields cleared in Run are shared by the whole process.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Valritra;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valritra.Tests
{
    /// <summary>
    /// Starts the stand-in host (stubs/EsxiHost) over a datastores folder written to a temp folder.
    /// datastore1: app01 (delta disk), db01 (running, independent disk), empty01 (no disk),
    /// lost01 (its disk is missing), web01 (second disk on datastore2).
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// The "N" format gives the GUID as 32 hex digits without hyphens, so each fixture gets its
        /// own root.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "valritra-" + Guid.NewGuid().ToString("N"));
        public readonly string Host;
        private readonly Process _process;

        public HostFixture()
        {
            // The second disk is given as an absolute /vmfs/volumes path on datastore2, while the
            // first is relative to the machine's own folder.
            Write("datastore1/web01/web01.vmx", "displayName = \"web01\"\nscsi0:0.fileName = \"web01.vmdk\"\nscsi0:1.fileName = \"/vmfs/volumes/datastore2/web01/web01_1.vmdk\"\n");
            Write("datastore1/web01/web01.vmdk", "web01 descriptor");
            // At 70000 bytes this is the largest file, and the detailed list test expects exactly
            // this size.
            Write("datastore1/web01/web01-flat.vmdk", new string('w', 70000));
            Write("datastore1/web01/web01.nvram", "nvram");
            Write("datastore1/web01/web01.vmsd", "vmsd");
            Write("datastore1/web01/vmware.log", "log");
            Write("datastore2/web01/web01_1.vmdk", "web01_1 descriptor");
            Write("datastore2/web01/web01_1-flat.vmdk", new string('x', 4096));
            // The data disk is marked independent-persistent, which the -excludeindependent test
            // relies on.
            Write("datastore1/db01/db01.vmx", "displayName = \"db01\"\nscsi0:0.fileName = \"db01.vmdk\"\nscsi0:1.fileName = \"db01_data.vmdk\"\nscsi0:1.mode = \"independent-persistent\"\n");
            Write("datastore1/db01/db01.vmdk", "db01 descriptor");
            Write("datastore1/db01/db01-flat.vmdk", new string('d', 2000));
            Write("datastore1/db01/db01_data.vmdk", "db01_data descriptor");
            Write("datastore1/db01/db01_data-flat.vmdk", new string('e', 3000));
            Write("datastore1/db01/db01.nvram", "nvram");
            Write("datastore1/db01/db01-5f1a.vswp", "swap");
            // The configuration points at a snapshot descriptor, so a backup must also bring
            // app01-000001-delta.vmdk.
            Write("datastore1/app01/app01.vmx", "displayName = \"app01\"\nscsi0:0.fileName = \"app01-000001.vmdk\"\n");
            Write("datastore1/app01/app01-000001.vmdk", "app01 snapshot descriptor");
            Write("datastore1/app01/app01-000001-delta.vmdk", "delta");
            Write("datastore1/app01/app01.nvram", "nvram");
            Write("datastore1/empty01/empty01.vmx", "displayName = \"empty01\"\n");
            Write("datastore1/empty01/empty01.nvram", "nvram");
            // lost01.vmdk is referenced here but never written, so downloading it fails.
            Write("datastore1/lost01/lost01.vmx", "displayName = \"lost01\"\nscsi0:0.fileName = \"lost01.vmdk\"\n");
            Write("datastore1/lost01/lost01.nvram", "nvram");

            // Binding to port 0 lets the OS pick a free port. The listener is stopped again so the
            // host process can bind that port itself.
            TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Host = "127.0.0.1:" + port;

            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            // The arguments are the host dll, the datastore root, the port, then a user and
            // password that match the ones Run passes.
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "EsxiHost.dll"), Root, port.ToString(), "root", "secret" })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            // Retries the connection with 200 ms sleeps. Attempts 0 to 99 swallow SocketException;
            // on attempt 100 the filter is false and the exception escapes, so the fixture fails
            // after about 20 seconds.
            for (int i = 0; ; i++)
            {
                try
                {
                    // A connection that succeeds is disposed at once; it only proves the host is
                    // listening.
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private void Write(string path, string content)
        {
            string full = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, content);
        }

        /// <summary>
        /// Runs the program as its users do, against this host; returns the exit code and the
        /// console output.
        /// </summary>
        public (int ExitCode, string Output) Run(string command, params string[] flags)
        {
            // Clears the static fields on VirtualMachineInfo so that values left by an earlier run
            // in the same process are not reused.
            VirtualMachineInfo.VirtualMachineNames = null;
            VirtualMachineInfo.VirtualMachineBasicInfos = null;
            // The host and credentials come first and the caller's flags are appended after them.
            return RunProgram(new[] { command, "-host", Host, "-user", "root", "-password", "secret" }.Concat(flags).ToArray());
        }

        public static (int ExitCode, string Output) RunProgram(string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The synchronized wrapper serializes writes from any thread into the one buffer.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                // Calls Main through reflection with the whole array as its single argument. The
                // cast requires Main to return int.
                int exitCode = (int)typeof(CommandLine).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (exitCode, output.ToString());
            }
            finally
            {
                // Restores the real console even when Main throws.
                Console.SetOut(console);
            }
        }

        public static string[] Lines(string output)
        {
            // TrimEntries strips the '\r' of CRLF endings, and empty lines are dropped.
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public void Dispose()
        {
            // Waits for the process to exit before deleting the folder it serves.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
