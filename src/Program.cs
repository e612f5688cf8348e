/*
 * Starts a backup run: it reads the client folder from config.ini, creates the folder if absent,
 * and hands it to a FileSender on a new thread.
 */
using System;
using System.Windows.Forms;
using ThinDbLibrary;
using System.Threading;

namespace WinFormAppBackupFiles
{
    static class Program
    {

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            ConfigAccess ca = new ConfigAccess("config.ini");
            // The default folder is backupfiles under the user's Personal (Documents) folder.
            String clientFilesFolder = ca.GetString("System", "client_files_folder", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\backupfiles\\");
            
            if (!System.IO.Directory.Exists(clientFilesFolder))
            {
                System.IO.Directory.CreateDirectory(clientFilesFolder);
            }


            Thread th = new Thread(tryToSendFiles);
            // A new thread is a foreground thread by default, so the process keeps running until
            // the send finishes even though Main returns.
            th.Start(clientFilesFolder);
        }

        static void tryToSendFiles(object folderPath)
        {
            // A new FileSender per run, so each run gets its own socket.
            FileSender fileSender = new FileSender();

            fileSender.sendFile((String)folderPath);
        }
    }
}
