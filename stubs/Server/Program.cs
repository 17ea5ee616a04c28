// Stand-in for the game's content and upload server: Server.exe FOLDER [PORT] serves FOLDER on
// 127.0.0.1:PORT until Enter is pressed or the process is ended.
using System;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Server.exe FOLDER [PORT]");
                return 1;
            }
            ContentServer server = new ContentServer();
            server.Start(args[0], args.Length > 1 ? int.Parse(args[1]) : ContentServer.DefaultPort);
            Console.WriteLine("serving " + server.Folder + " on http://127.0.0.1:" + server.Port + "/");
            // Without a console (started in the background) stdin is at its end: serve until killed.
            if (Console.In.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            server.Stop();
            return 0;
        }
    }
}
