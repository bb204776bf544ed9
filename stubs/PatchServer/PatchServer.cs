// Stand-in for the VelroRen patch server: serves a folder over HTTP on loopback, with a manifest
// computed from the folder's files at each request, for running and testing the launcher here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using VelroRen.Patching;

namespace VelroRen.Stubs
{
    public sealed class PatchServer
    {
        private readonly string folder;
        private readonly string version;
        private readonly string prefix;
        private readonly HttpListener listener = new HttpListener();

        public PatchServer(string folder, string version, string prefix)
        {
            this.folder = Path.GetFullPath(folder);
            this.version = version;
            this.prefix = prefix;
            listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Folosire: PatchServer.exe FOLDER VERSION [PREFIX]");
                Environment.Exit(2);
            }
            PatchServer server = new PatchServer(args[0], args[1], args.Length > 2 ? args[2] : "http://127.0.0.1:8931/");
            server.Start();
            Console.WriteLine("Serverul de patch asculta la " + server.prefix + " (versiune " + server.version + ", folder " + server.folder + ").");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            if (path == "manifest.json")
            {
                context.Response.ContentType = "application/json";
                new DataContractJsonSerializer(typeof(PatchManifest)).WriteObject(context.Response.OutputStream, BuildManifest());
                return;
            }

            string local = path.StartsWith("files/", StringComparison.Ordinal) ? Path.GetFullPath(Path.Combine(folder, path.Substring(6))) : null;
            if (local == null || !local.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(local))
            {
                context.Response.StatusCode = 404;
                return;
            }
            byte[] content = File.ReadAllBytes(local);
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }

        private PatchManifest BuildManifest()
        {
            List<PatchFile> files = new List<PatchFile>();
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(item => item, StringComparer.Ordinal))
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(file))
                {
                    files.Add(new PatchFile
                    {
                        Path = file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                        Size = stream.Length,
                        Sha256 = String.Concat(sha.ComputeHash(stream).Select(item => item.ToString("x2")))
                    });
                }
            }
            return new PatchManifest { Format = 1, Version = version, BaseUrl = prefix + "files/", Files = files };
        }
    }
}
