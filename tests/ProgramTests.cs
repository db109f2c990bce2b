/*
 * Runs the setup program as a child process with HOME pointed at a fresh temporary folder and its
 * download URL aimed at a local HttpListener. That listener answers one request with a zip built
 * in memory. Each test prepares files, calls Run, then checks the install folder and the printed
 * output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VaultSetup.Tests
{
    // Runs the built VaultSetup.exe under mono, as a user would, against a download server on 127.0.0.1.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own home folder,
        /// which Dispose removes.
        /// </summary>
        readonly string Home = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Built from Home alone because Run removes XDG_DATA_HOME from the child's environment.
        /// </summary>
        string InstallFolder => Path.Combine(Home, ".local/share/Programs/Vault");
        /// <summary>
        /// Read by the server callback when it answers, so it must be set before Run.
        /// </summary>
        bool Chunked;

        public void Dispose() => Directory.Delete(Home, true);

        static byte[] Zip(params (string Name, string Text)[] entries)
        {
            MemoryStream stream = new MemoryStream();
            // leaveOpen keeps the stream usable, and disposing the archive writes the central
            // directory, so ToArray must run after this block.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach ((string name, string text) in entries)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    {
                        writer.Write(text);
                    }
                }
            }
            return stream.ToArray();
        }

        // Serves the zip to one request; with no zip, nothing listens at the address.
        string Run(byte[] zip, params string[] args)
        {
            // Port 0 makes the OS pick a free port, which is released at once so the HttpListener
            // or nothing can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using HttpListener server = new HttpListener();
            if (zip != null)
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // Only the first request is answered; Close sends the whole zip and ends the
                // response.
                server.GetContextAsync().ContinueWith(task =>
                {
                    task.Result.Response.SendChunked = Chunked;
                    task.Result.Response.Close(zip, true);
                });
            }
            ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VaultSetup.exe"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["HOME"] = Home;
            start.Environment.Remove("XDG_DATA_HOME");
            // Makes mono map path case and separators as on Windows.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["VAULT_DOWNLOAD_URL"] = $"http://127.0.0.1:{port}/Downloads/Vault.zip";
            using Process process = Process.Start(start);
            // Closing stdin gives the exit prompt end of input, so the child does not wait for a
            // key.
            process.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe cannot block the child.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output;
        }

        [Fact]
        public void InstallUnpacksTheArchiveIntoTheInstallFolder()
        {
            Directory.CreateDirectory(InstallFolder);
            File.WriteAllText(Path.Combine(InstallFolder, "WebView2Loader.dll"), "old");
            // Longer than the new content, so a partial overwrite would leave trailing text.
            File.WriteAllText(Path.Combine(InstallFolder, "a.txt"), "an older, longer copy");
            Chunked = true;
            // Covers a root file, an explicit folder entry, a file under it, and a file whose
            // folder has no entry.
            Run(Zip(("a.txt", "hello"), ("sub/", ""), ("sub/b.txt", "inner"), ("bare/c.txt", "no folder entry")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(InstallFolder, "a.txt")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(InstallFolder, "sub/b.txt")));
            Assert.Equal("no folder entry", File.ReadAllText(Path.Combine(InstallFolder, "bare/c.txt")));
            Assert.False(File.Exists(Path.Combine(InstallFolder, "WebView2Loader.dll")));
        }

        [Fact]
        public void UpdateDeletesTheOldFileThenInstalls()
        {
            string old = Path.Combine(Home, "OldSetup.exe");
            File.WriteAllText(old, "old");
            Run(Zip(("a.txt", "hello")), "-Update", old);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(Path.Combine(InstallFolder, "a.txt")));
        }

        [Fact]
        public void FailuresArePrinted()
        {
            // An entry that climbs out of the install folder must be refused.
            string output = Run(Zip(("../outside.txt", "out")));
            Assert.Contains("Archive entry is outside the install folder: ../outside.txt", output);
            Assert.Empty(Directory.GetFiles(Home, "outside.txt", SearchOption.AllDirectories));

            string missing = Path.Combine(Home, "missing.exe");
            // With no zip, the download cannot connect, and both argument messages come from the
            // same run.
            output = Run(null, "-Unknown", "-Update", missing);
            Assert.Contains("Started with unknown parameter: -Unknown", output);
            Assert.Contains("Update path not found: " + missing, output);
            // Requires printed text before the prompt, not just blank lines.
            Assert.Matches(@"\S\s*Press any key to exit\.\.\.", output);
        }
    }
}
