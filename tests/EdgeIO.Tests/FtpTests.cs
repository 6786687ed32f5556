/*
 * Runs the eWrapFTP.dll driver through Service against a pyftpdlib server, which is started as a
 * child process on a free loopback port and serves a temporary tree that also holds the driver's
 * local folder. The constructor seeds a download file on the server side and an upload file on the
 * local side. Each test builds its properties with Config, opens with command 102, triggers
 * transfers with 104, and then polls files and tags with Service.WaitFor. Dispose kills the server
 * and deletes the tree, so every test starts with fresh files and a new port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EdgeIO.Tests
{
    /// <summary>The FTP driver (eWrapFTP.dll) against Debian's pyftpdlib on 127.0.0.1.</summary>
    public class FtpTests : IDisposable
    {
        /// <summary>
        /// Created at field initialization, before the constructor body, so every other path can
        /// live under it and Dispose can remove them all with one recursive delete.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("edge-ftp").FullName;
        private readonly string server;
        private readonly string local;
        private readonly int port;
        private readonly Process ftpd;

        public FtpTests()
        {
            // Creating server/in also creates server, and Parent gives that folder as the FTP
            // root, so the input path "in/recipe.txt" resolves inside it.
            server = Directory.CreateDirectory(Path.Combine(root, "server", "in")).Parent.FullName;
            local = Directory.CreateDirectory(Path.Combine(root, "local")).FullName;
            // Binding port 0 lets the OS pick a free port; it is read back and the listener
            // stopped so the FTP server can bind the same number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // -w permits writes, which the upload needs; -d sets the served root; -u and -P set
            // the only account, which Config's Username and Password must match for a login to
            // succeed.
            ftpd = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {server} -u edge -P secret")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // A successful TCP connect means the server is listening; WaitFor throws
            // TimeoutException after its default 8000 ms.
            Service.WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", port)) return true; }
                catch (SocketException) { return false; }
            }, "FTP server");
            // "recipe" is six characters, so bytes 01 02 03 04 sit at offsets 6 to 9; read
            // little-endian as a UDINT they give 0x04030201.
            File.WriteAllText(Path.Combine(server, "in", "recipe.txt"), "recipe\x01\x02\x03\x04 end");
            File.WriteAllText(Path.Combine(local, "result.txt"), "result of the run");
        }

        /// <summary>
        /// Mode 3 runs transfers on command 104; in the interpolated parts {{S}} yields the literal
        /// {S} that Service replaces with the service name, and "-" as a path leaves the port
        /// without an address.
        /// </summary>
        private string Config(string password, string inFile, string outFile)
        {
            return "tag SERVICE.{S}.Mode USINT 3\ntag SERVICE.{S}.ProcessMode USINT 0\ntag SERVICE.{S}.InThreadNum USINT 1\n" +
                "tag SERVICE.{S}.OutThreadNum USINT 1\ntag SERVICE.{S}.Timeout UDINT 5000\n" +
                "tag SERVICE.{S}.ASCIIMode BOOL 0\ntag SERVICE.{S}.PASVMode BOOL 1\ntag SERVICE.{S}.SSLMode BOOL 0\ntag SERVICE.{S}.KeepAliveMode BOOL true\n" +
                $"tag SERVICE.{{S}}.LocalFolder STRING - {local}\ntag SERVICE.{{S}}.Url STRING - ftp://127.0.0.1:{port}/\n" +
                $"tag SERVICE.{{S}}.Username STRING - edge\ntag SERVICE.{{S}}.Password STRING - {password}\n" +
                $"tag InFile UDINT - {inFile}\ntag InWord UDINT\nin InFile 0 - 0\nin InWord 6 - 1\n" +
                $"tag OutFile UDINT - {outFile}\nout OutFile 0 - 0\n";
        }

        [Fact]
        public void FilesMoveBothWays()
        {
            using (Service s = new Service("eWrapFTP.dll", "HiFTP_1", Config("secret", "in/recipe.txt", "result.txt")))
            {
                Assert.Equal(0, s.InitResult);
                // The driver echoes its parsed options; the local folder gains a trailing slash.
                Assert.Contains($"End HiInit config[PASV|KeepAlive|LocalFolder={local}/|User=edge|Password=secret] Status[00000000H]", s.Log);
                s.Command(102);
                Assert.Equal(true, s.Tag("SERVICE.HiFTP_1.Connected"));

                s.Command(104);
                // Download and upload run on separate workers and may finish in either order, so
                // both results are awaited together.
                Service.WaitFor(() => File.Exists(Path.Combine(server, "result.txt")) && (uint)s.Tag("InWord") != 0, "transfer");
                Assert.Equal("recipe\x01\x02\x03\x04 end", File.ReadAllText(Path.Combine(local, "recipe.txt")));
                // The file can exist before its contents are complete, so the contents are polled
                // separately.
                Service.WaitFor(() => File.ReadAllText(Path.Combine(server, "result.txt")) == "result of the run", "upload");
                // The valid port reads 4 bytes at offset 6 of the downloaded file into the UDINT tag.
                Assert.Equal(0x04030201u, s.Tag("InWord"));
                Assert.Equal(false, s.Tag("SERVICE.HiFTP_1.Error"));
            }
        }

        [Fact]
        public void AddressPortWritesIntoTheDownloadedFile()
        {
            // Mode 2 with a long IntervalCycle: the input (the download) runs once after 102, the
            // output only on 104.
            string config = Config("secret", "in/recipe.txt", "result.txt").Replace("Mode USINT 3", "Mode USINT 2") +
                "tag SERVICE.{S}.IntervalCycle UDINT 30000\ntag OutWord UINT 16961\nout OutWord 7 - 1\n";
            // 16961 is 0x4241; little-endian that is 'A' then 'B', which overwrite 02 and 03 at
            // offsets 7 and 8 of the local recipe.txt.
            using (Service s = new Service("eWrapFTP.dll", "HiFTP_1", config))
            {
                s.Command(102);
                // Only once the download has landed does 104 run the output, so the write goes
                // into an existing local copy.
                Service.WaitFor(() => (uint)s.Tag("InWord") == 0x04030201u, "download");
                s.Command(104);
                // One counted output pass shows the single write ran; the file contents are then
                // polled, since the count can rise before the write ends.
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiFTP_1.OutThread00_Cnt") == 1, "output pass");
                // The UINT tag's two bytes land at offset 7 of the downloaded file's local copy.
                Service.WaitFor(() => File.ReadAllText(Path.Combine(local, "recipe.txt")) == "recipe\u0001AB\u0004 end", "address write");
                Assert.Equal(0u, s.Tag("SERVICE.HiFTP_1.OutThread00_LastError"));
            }
        }

        [Fact]
        public void EmptyAddressGivesNoAddress()
        {
            // Both file paths are "-" and the InWord port is removed, so neither worker has an
            // address to use.
            using (Service s = new Service("eWrapFTP.dll", "HiFTP_1", Config("secret", "-", "-").Replace("in InWord 6 - 1\n", "")))
            {
                s.Command(102);
                s.Command(104);
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiFTP_1.InThread00_LastError") == eWrap.eWrapCls.EW_NOADDRESS, "IN LastError");
                Service.WaitFor(() => (uint)s.Tag("SERVICE.HiFTP_1.OutThread00_LastError") == eWrap.eWrapCls.EW_NOADDRESS, "OUT LastError");
            }
        }

        [Fact]
        public void WrongPasswordFailsOpenAndMovesNothing()
        {
            using (Service s = new Service("eWrapFTP.dll", "HiFTP_1", Config("wrong", "in/recipe.txt", "result.txt")))
            {
                // With the wrong password the open logs a failure instead of connecting.
                s.Command(102);
                Assert.Contains("Open Failure", s.Log);
                s.Command(104);
                // There is no event to wait for when nothing should happen, so a fixed pause gives
                // any stray transfer time to show up.
                System.Threading.Thread.Sleep(500);
                Assert.False(File.Exists(Path.Combine(local, "recipe.txt")));
                Assert.False(File.Exists(Path.Combine(server, "result.txt")));
            }
        }

        public void Dispose()
        {
            // Waits for the process to exit before deleting the tree it serves.
            ftpd.Kill();
            ftpd.WaitForExit();
            Directory.Delete(root, true);
        }
    }
}
