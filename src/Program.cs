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
            // Defaults to a backupfiles folder in the user's Documents when the setting is absent.
            String clientFilesFolder = ca.GetString("System", "client_files_folder", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\backupfiles\\");
            
            string path = clientFilesFolder;
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }


            // Sending runs on its own foreground thread, so the process stays alive until it ends.
            Thread th = new Thread(tryToSendFiles);
            th.Start(path);
        }

        static void tryToSendFiles(object folderPath)
        {
            FileSender fileSender = new FileSender();

            fileSender.sendFile((String)folderPath);
        }
    }
}
