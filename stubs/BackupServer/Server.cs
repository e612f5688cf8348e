// A stand-in for the backup server, which is no part of this project and cannot be had here.
// It takes what FileSender.sendFile sends: for each header "SEND_FILE0,<name>,<length>" it answers
// OK and stores the next <length> bytes as <folder>/<name>, or refuses a file it cannot create.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BackupServer
{
    public static class Server
    {
        /// <summary>
        /// mono BackupServer.exe [folder] [port]: the working folder and port 4051 when not given.
        /// </summary>
        static void Main(String[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 4051);
            listener.Start();
            Serve(listener, args.Length > 0 ? args[0] : ".");
        }

        /// <summary>
        /// Takes one connection after another, each until the client closes it.
        /// </summary>
        public static void Serve(TcpListener listener, String folder)
        {
            Console.WriteLine("Listening on " + listener.LocalEndpoint + ", storing into " + folder);
            while (true)
            {
                using (Socket sock = listener.AcceptSocket())
                {
                    byte[] buffer = new byte[1024];
                    int n;
                    while ((n = sock.Receive(buffer)) > 0)
                    {
                        // The client waits for the answer before sending content, so one read holds the header.
                        String[] header = Encoding.Default.GetString(buffer, 0, n).Split(',');
                        String name = String.Join(",", header, 1, header.Length - 2);
                        long left = long.Parse(header[header.Length - 1]);
                        FileStream file;
                        try
                        {
                            file = File.Create(Path.Combine(folder, name));
                        }
                        catch (Exception e)
                        {
                            sock.Send(Encoding.Default.GetBytes("REFUSED"));
                            Console.WriteLine("Refused " + name + ": " + e.Message);
                            continue;
                        }

                        sock.Send(Encoding.Default.GetBytes("OK"));
                        using (file)
                        {
                            while (left > 0 && (n = sock.Receive(buffer, (int)Math.Min(left, buffer.Length), SocketFlags.None)) > 0)
                            {
                                file.Write(buffer, 0, n);
                                left -= n;
                            }
                            Console.WriteLine("Received " + name + " (" + file.Length + " bytes)");
                        }
                    }
                }
            }
        }
    }
}
