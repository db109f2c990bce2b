/*
 * Installs a desktop application from a console. Main first deletes the file named after a -Update
 * argument, if one is given. DownloadETCVault then downloads a zip, extracts it under the per-user
 * install folder and writes a desktop shortcut. Only if all of that succeeds does StartETCVault
 * launch the installed Vault.exe. Every entry path passes through GetEntryPath, and any exception
 * during download, extraction or shortcut creation makes Main fall through to the press-any-key
 * prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VaultSetup
{
    internal class Program
    {
        /// <summary>
        /// Programs\Vault under the current user's local application data; the extraction, the
        /// shortcut target and the launched executable all derive from it.
        /// </summary>
        static readonly string InstallFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Vault");
        static void Main(string[] args)
        {
            string UpdatePath = String.Empty;
            Boolean RunProgram = true;
            if (args.Length > 0)
            {
                Boolean validUpdate = false;
                Boolean updateFound = false;
                // Arguments are scanned in order, and only the first argument after -Update is
                // taken as a path. The loop stops there whether or not that file exists. The match
                // is case-sensitive, so "-update" is reported as unknown.
                foreach (string arg in args)
                {
                    if (updateFound)
                    {
                        if (File.Exists(arg))
                        {
                            UpdatePath = arg;
                            validUpdate = true;
                            break;
                        }
                        else
                        {
                            Console.WriteLine("Update path not found: " + arg);
                            break;
                        }
                    }
                    else if (arg.Equals("-Update"))
                    {
                        updateFound = true;
                    }
                    else
                    {
                        Console.WriteLine("Started with unknown parameter: " + arg);
                    }
                }
                if (validUpdate)
                {
                    if (!String.IsNullOrEmpty(UpdatePath))
                    {
                        // Failures here are only printed, so installation continues either way.
                        DeleteFile(UpdatePath);
                    }
                    else
                    {
                        Console.WriteLine("Valid update path required.\r\nPress any key to exit...");
                        Console.ReadKey();
                        return;
                    }
                }
            }


            if (RunProgram)
            {
                // On failure the error text has already been printed, so only the key prompt
                // follows.
                if (DownloadETCVault())
                {
                    StartETCVault();
                    return;
                }
            }
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();
        }

        /// <summary>
        /// Makes up to three delete attempts, sleeping one second before each one including the
        /// first, so a file that stays locked costs about three seconds. A permissions error stops
        /// retrying at once, while other errors are printed and retried. A missing file is skipped
        /// without output.
        /// </summary>
        private static void DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                Console.WriteLine("Deleting existing copy of: " + filePath);
                Int32 deleteAttempt = 0;
                while (File.Exists(filePath) && deleteAttempt < 3)
                {
                    ++deleteAttempt;
                    Thread.Sleep(1000);
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Console.WriteLine("Error: Unable to delete " + filePath + " due to lack of permissions.\r\n");
                        Console.WriteLine("Please delete it manually and try again.\r\n");
                        Console.WriteLine("If you need assistance, please contact your system or IT administrator.\r\n");
                        return;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Attempt " + deleteAttempt.ToString(Thread.CurrentThread.CurrentCulture) + " Failed:\r\n" + ex.Message);
                    }
                }
                if (File.Exists(filePath))
                {
                    Console.WriteLine("Error: Unable to delete existing copy of the ETC Vault application.\r\n" +
                        "Please delete it manually and try the download again from https://albetix.example/resources/etc-vault/\r\n\r\n" +
                        "Please email support@albetix.example with any questions or for additional help.");
                }
            }
        }

        private static bool DownloadETCVault()
        {
            try
            {
                if (!Directory.Exists(InstallFolder))
                {
                    Directory.CreateDirectory(InstallFolder);
                }
                else
                {
                    // A freshly created folder cannot hold this DLL. Other existing files are
                    // overwritten by File.Create during extraction.
                    DeleteFile(Path.Combine(InstallFolder, "WebView2Loader.dll"));
                }
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(Environment.GetEnvironmentVariable("VAULT_DOWNLOAD_URL") ?? "https://timeclock.albetix.example/Downloads/Vault.zip");
                req.Method = "get";
                req.ContentType = "application/x-zip-compressed";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // ContentLength is -1 when no length is sent, so extraction is skipped only
                    // for an explicit zero-length body.
                    if (resp.ContentLength != 0)
                    {
                        using (ZipArchive zip = new ZipArchive(resp.GetResponseStream(), ZipArchiveMode.Read))
                        {
                            foreach (ZipArchiveEntry entry in zip.Entries)
                            {
                                // An empty Name marks a directory entry, whose FullName ends in a
                                // separator.
                                if (String.IsNullOrEmpty(entry.Name))
                                {
                                    string directoryPath = GetEntryPath(entry.FullName);
                                    if (!Directory.Exists(directoryPath))
                                    {
                                        Directory.CreateDirectory(directoryPath);
                                    }
                                }
                                else
                                {
                                    string filePath = GetEntryPath(entry.FullName);
                                    // Covers entries whose folder has no directory entry of its
                                    // own in the archive.
                                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                                    using (FileStream fs = File.Create(filePath))
                                    {
                                        using (Stream stream = entry.Open())
                                        {
                                            stream.CopyTo(fs);
                                        }
                                    }
                                }
                            }
                        } // end using 
                    }
                }
                // Late-bound through dynamic; the CreateShortcut result is cast to the interface
                // to get typed properties and Save.
                dynamic wsh = Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)wsh.CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\Vault.lnk");
                shortcut.Description = "Access your time clock vault";
                shortcut.TargetPath = InstallFolder + "\\Vault.exe";
                // Uses the "path, index" form, e.g. "...\Programs\Vault\Vault.exe, 0" for the
                // executable's first icon.
                shortcut.IconLocation = shortcut.TargetPath + ", 0";
                shortcut.Save();

            }
            catch (Exception ex)
            {
                // A rejected entry from GetEntryPath also lands here; files already extracted stay
                // in place.
                Console.WriteLine("\r\n" + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// GetFullPath collapses "..", so an entry "..\x.dll" resolves to ...\Programs\x.dll and
        /// throws. The separator appended to basePath stops a sibling such as ...\Programs\Vault2
        /// from passing the prefix test.
        /// </summary>
        private static string GetEntryPath(string entryName)
        {
            string basePath = Path.GetFullPath(InstallFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Archive entry is outside the install folder: " + entryName);
            }
            return fullPath;
        }

        private static void StartETCVault()
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName = InstallFolder + "\\Vault.exe";
                // Passes this setup executable's own path after -Remove, quoted so a path with
                // spaces stays one argument.
                p.StartInfo.Arguments = "-Remove \"" + Assembly.GetExecutingAssembly().Location + "\"";
                p.EnableRaisingEvents = false;
                // Disposing the Process afterwards releases only this handle; the started program
                // keeps running.
                p.Start();
            }
        }
    }
}
