// Stand-in for the program's server: `Server.exe <port> <folder>` listens on 127.0.0.1.
// - license/...: always refused; no key exists that it takes.
// - GET: the files of its folder (update.json and the installer it names), 404 for none.
// - POST family/...: the mail the server would send, kept as one file in <folder>/outbox.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

static class Server
{
    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: Server.exe <port> <folder>"); return 2; }
        string folder = Path.GetFullPath(args[1]);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("serving " + folder + " at http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            var c = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => { try { Answer(c, folder); } catch { c.Response.StatusCode = 500; } finally { c.Response.Close(); } });
        }
    }

    static int mails;

    static void Answer(HttpListenerContext c, string folder)
    {
        string path = c.Request.Url.AbsolutePath.TrimStart('/');
        string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
        if (path.StartsWith("license/"))
        {
            Reply(c, "{\"ok\": false, \"error\": \"invalid\"}");
        }
        else if (c.Request.HttpMethod == "POST" && path.StartsWith("family/"))
        {
            string outbox = Path.Combine(folder, "outbox");
            Directory.CreateDirectory(outbox);
            string at = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string name = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Interlocked.Increment(ref mails) + "-" + path.Substring(7) + ".json";
            File.WriteAllText(Path.Combine(outbox, name), "{\"call\": \"" + path + "\", \"at\": \"" + at + "\", \"request\": " + body + "}");
            Reply(c, "{\"ok\": true}");
        }
        else
        {
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path)));
            if (c.Request.HttpMethod != "GET" || !file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                c.Response.StatusCode = 404;
                return;
            }
            byte[] bytes = File.ReadAllBytes(file);
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    static void Reply(HttpListenerContext c, string json)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        c.Response.ContentType = "application/json";
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
