/*
 * Runs FileSender against BackupServer.Server, which listens on a free loopback port in a
 * background thread, with config.ini pointing at that port. Each test makes fresh temporary
 * folders, writes the config, then calls sendFile directly or runs the built program under mono.
 * It then checks which files reached the receiving folder, what filebackup.log says and which keys
 * config.ini holds afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ThinDbLibrary;
using Xunit;

namespace WinFormAppBackupFiles.Tests
{
    /// <summary>
    /// Every test writes config.ini in the working folder, so they share one class and never run in parallel.
    /// </summary>
    public class BackupTests
    {
        static String NewFolder()
        {
            // A random name under the temp path keeps each test's files apart from every other
            // test and run.
            String folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Starts the backup server stand-in on a free port, storing into folder; returns the port.
        /// </summary>
        static int StartServer(String folder)
        {
            // Port 0 lets the operating system choose a free port; after Start, LocalEndpoint
            // holds the port actually bound.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Serve loops forever, so the thread is made a background thread to let the test
            // process exit.
            new Thread(() => BackupServer.Server.Serve(listener, folder)) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void WriteConfig(String folder, int port, String more = "")
        {
            // Lines in more fall under [System] unless they open their own section, so
            // "latest_backup=…" becomes System.latest_backup.
            File.WriteAllText(Path.Combine(folder, "config.ini"), "[System]\nremote_port_number=" + port + "\n" + more);
        }

        [Fact]
        public void StartCreatesTheFolderThenSendsItsFiles()
        {
            String work = NewFolder(), received = NewFolder(), files = Path.Combine(work, "files");
            WriteConfig(work, StartServer(received), "client_files_folder=" + files + "\n");
            // The first run finds no files folder; writing a.txt afterwards succeeds only if that
            // run created it, and the second run must then send it.
            for (int run = 0; run < 2; run++)
            {
                // The assembly path is quoted so a path with spaces stays one argument, and the
                // working folder makes the program read work/config.ini.
                Process program = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(FileSender).Assembly.Location + "\"") { WorkingDirectory = work, UseShellExecute = false });
                Assert.True(program.WaitForExit(30000));
                File.WriteAllText(Path.Combine(files, "a.txt"), "first");
            }
            Assert.Equal("first", File.ReadAllText(Path.Combine(received, "a.txt")));
        }

        [Fact]
        public void TransferSendsEachFileWholeLogsItAndSavesTheTime()
        {
            String files = NewFolder(), received = NewFolder();
            // No remote_ip_address: the default "localhost" is used.
            WriteConfig(".", StartServer(received), "[Other]\n name = value \n");
            // 3000 bytes is more than the server's 1024-byte buffer, so the content has to arrive
            // over several reads.
            byte[] big = new byte[3000];
            new Random().NextBytes(big);
            File.WriteAllBytes(Path.Combine(files, "big.bin"), big);
            File.WriteAllText(Path.Combine(files, "small.txt"), "small");

            Assert.True(new FileSender().sendFile(files));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(received, "big.bin")));
            Assert.Equal("small", File.ReadAllText(Path.Combine(received, "small.txt")));
            String log = File.ReadAllText(Path.Combine(files, "filebackup.log"));
            Assert.Contains("File of big.bin is backuped", log);
            Assert.Contains("File of small.txt is backuped", log);
            ConfigAccess ca = new ConfigAccess("config.ini");
            Assert.NotNull(ca.GetItem("System.latest_backup"));
            Assert.Equal("value", ca.GetString("Other", "name", null));
        }

        [Fact]
        public void IncrementalSkipsOldFilesAndNeverSendsTheLog()
        {
            String files = NewFolder(), received = NewFolder();
            // The saved time is truncated to whole seconds, so new.txt, written afterwards, is no
            // older than it, while old.txt is set 61 minutes back.
            WriteConfig(".", StartServer(received), "latest_backup=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
            String old = Path.Combine(files, "old.txt");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddMinutes(-61));
            File.SetLastAccessTime(old, DateTime.Now.AddMinutes(-61));
            File.WriteAllText(Path.Combine(files, "new.txt"), "new");
            File.WriteAllText(Path.Combine(files, "filebackup.log"), "earlier run\n");

            Assert.True(new FileSender().sendFile(files));
            // Only new.txt may arrive: not old.txt, and not the log even though it is new.
            Assert.Equal(new[] { Path.Combine(received, "new.txt") }, Directory.GetFiles(received));
        }

        [Fact]
        public void LogOverOneMegabyteIsRolled()
        {
            String files = NewFolder();
            WriteConfig(".", StartServer(NewFolder()));
            // 1048577 bytes is one byte over 1 MiB.
            File.WriteAllBytes(Path.Combine(files, "filebackup.log"), new byte[1048577]);
            File.WriteAllText(Path.Combine(files, "a.txt"), "a");

            Assert.True(new FileSender().sendFile(files));
            // Exactly one rolled log is expected, named with a 14-digit suffix, and a fresh log
            // then holds this run's entry.
            Assert.Matches(@"filebackup\.log\.\d{14}$", Assert.Single(Directory.GetFiles(files, "filebackup.log.2*")));
            Assert.Contains("File of a.txt is backuped", File.ReadAllText(Path.Combine(files, "filebackup.log")));
        }

        [Fact]
        public void ErrorsAreLoggedAndARefusedFileIsNotRecorded()
        {
            String files = NewFolder(), received = NewFolder();
            // The connection fails, so sendFile must return false and still write to the log.
            WriteConfig(".", 1);   // nothing listens on port 1
            Assert.False(new FileSender().sendFile(files));
            Assert.NotEmpty(File.ReadAllText(Path.Combine(files, "filebackup.log")));

            // The stand-in cannot create a file where a folder of that name stands, so it refuses it.
            Directory.CreateDirectory(Path.Combine(received, "refused.txt"));
            File.WriteAllText(Path.Combine(files, "refused.txt"), "refused");
            WriteConfig(".", StartServer(received));
            Assert.True(new FileSender().sendFile(files));
            // After a refusal, latest_backup must not be saved, so a later run still sends files
            // from before it.
            Assert.Null(new ConfigAccess("config.ini").GetItem("System.latest_backup"));

            File.WriteAllText(Path.Combine(files, "sent.txt"), "sent");
            Assert.True(new FileSender().sendFile(files));
            Assert.Equal("sent", File.ReadAllText(Path.Combine(received, "sent.txt")));
            Assert.DoesNotContain("File of refused.txt", File.ReadAllText(Path.Combine(files, "filebackup.log")));
        }
    }
}
