// Stand-in for the VelroRen game client (Client.exe): started by the launcher's "JOACA",
// it records in its working directory that it was started, then ends.
using System;
using System.IO;

namespace VelroRen.Stubs
{
    internal static class Client
    {
        private static void Main()
        {
            File.WriteAllText("client-started.txt", DateTime.UtcNow.ToString("o") + Environment.NewLine);
            Console.WriteLine("Client pornit in " + Environment.CurrentDirectory);
        }
    }
}
