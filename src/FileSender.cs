/*
 * Sends the files of one folder to a remote server over a single TCP connection. It skips its own
 * log and, once a backup time has been stored, any file not touched since an hour before it.
 * sendFile first rotates the log, then reads the host, port and last backup time from config.ini.
 * For each file it sends a text header, waits for a reply containing OK and then streams the
 * content. Each accepted file is appended to filebackup.log and moves the stored backup time to
 * now. The socket is a field that is connected once per run and closed in the finally block.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using ThinDbLibrary;
using System.Net.Sockets;
using System.IO;

namespace WinFormAppBackupFiles
{
    class FileSender
    {
        /// <summary>
        /// Shared config access: read at the start of each run and written after every accepted
        /// file.
        /// </summary>
        ConfigAccess ca = new ConfigAccess("config.ini");
        Socket sock = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);

        /// <summary>
        /// Renames filebackup.log once it exceeds 1 MiB (1048576 bytes), adding a yyyyMMddHHmmss
        /// suffix, so later appends start a new log.
        /// </summary>
        private void renameLogFile(String folderPath)
        {
            if (File.Exists(folderPath + "\\filebackup.log"))
            {
                FileInfo fi = new FileInfo(folderPath + "\\filebackup.log");
                if (fi.Length > 1048576)
                    fi.MoveTo(folderPath + "\\filebackup.log." + DateTime.Now.ToString("yyyyMMddHHmmss"));
                    
            }
        }

        public Boolean sendFile(String folderPath)
        {
            renameLogFile(folderPath);
            
            String portNumber = ca.GetString("System", "remote_port_number", "4051");
            String remoteIpAddress = ca.GetString("System", "remote_ip_address", "localhost");

            // ci is null when no backup time has been stored yet; in that case no file is skipped
            // for its age.
            ConfigItem ci = ca.GetItem("System.latest_backup");
            DateTime latestBackup = ca.GetDateTime("System.latest_backup");
            // Cutoff example: a stored 10:00 gives 09:00, so a file written at 08:30 and last
            // accessed at 08:45 is skipped, while one accessed at 09:30 is sent.
            latestBackup = latestBackup.AddMinutes(-60);

            try
            {
                DirectoryInfo fsFolder = new DirectoryInfo(folderPath);

                sock.Connect(remoteIpAddress, int.Parse(portNumber));

                foreach(FileInfo fi in fsFolder.GetFiles())
                {
                    // A failure between a header and the end of its content leaves the stream out of
                    // step, so it ends the run; any other failure skips only this file.
                    Boolean midway = false;
                    try
                    {
                        String filename = fi.Name;

                        if (!("filebackup.log".Equals(filename.ToLower())
                            || (ci != null && DateTime.Compare(fi.LastWriteTime, latestBackup) < 0 && DateTime.Compare(fi.LastAccessTime, latestBackup) < 0)))
                        {
                            String fileToWrite = fi.FullName;

                            // FileShare.ReadWrite lets the file be read while another process
                            // still has it open for writing.
                            using (FileStream fileSource = new FileStream(fileToWrite, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                long totalRead = 0;
                                long fileLength = fileSource.Length;
                                // The header carries the file name and its byte length, separated
                                // by commas.
                                string info = "SEND_FILE0," + Path.GetFileName(fileToWrite) + "," + fileLength;

                                midway = true;
                                sock.Send(Encoding.Default.GetBytes(info));

                                int maxTransNum = 1024;

                                byte[] status = new byte[32];
                                // The reply is read into 32 bytes and only checked for OK; any
                                // other reply skips this file's content.
                                sock.Receive(status);
                                String statusMessage = Encoding.Default.GetString(status);
                                if (statusMessage.Contains("OK"))
                                {
                                    byte[] bytes = new byte[maxTransNum];
                                    int nRead;

                                    while ((nRead = fileSource.Read(bytes, 0, maxTransNum)) != 0)
                                    {
                                        int transLength = 0;

                                        // Send may accept fewer bytes than offered, so transLength
                                        // accumulates until all nRead bytes are out: with 1024
                                        // read and 600 sent, the next call starts at offset 600
                                        // and sends the remaining 424.
                                        while ((transLength += sock.Send(bytes, transLength, nRead - transLength, SocketFlags.None)) < nRead)
                                        {
                                            totalRead += transLength;
                                        }
                                    }
                                    midway = false;

                                    // Only a file the server took is logged and recorded.
                                    string message = "File of " + filename + " is backuped at time：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n";
                                    File.AppendAllText(folderPath + "\\filebackup.log", message);

                                    // The stored time is when this file finished, so the next
                                    // run's cutoff follows the last accepted file.
                                    ca.SetValue("System.latest_backup", DateTime.Now);
                                    ca.Save();
                                }


                                fileSource.Close();
                                fileSource.Dispose();
                            }
                        }

                        // Pauses two seconds after every file, skipped ones included.
                        System.Threading.Thread.Sleep(2000);
                    }
                    catch (Exception e) when (!midway)
                    {
                        Console.WriteLine(e.Message);
                        File.AppendAllText(folderPath + "\\filebackup.log", e.Message + "\n");
                    }
                }


            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                File.AppendAllText(folderPath + "\\filebackup.log", e.Message+"\n");
                // Connection, folder or mid-file failures end the run and report false.
                return false;
            }
            finally
            {
                // Runs on success and on failure alike, so the connection is closed before
                // sendFile returns.
                if (sock != null)
                {
                    sock.Close();
                    sock.Dispose();
                }
            }
            return true;
        
        }
    }
}
