// STAND-IN: the label's definitions server and back office, which can't be had here. A small
// HttpListener program on this machine, written from its callers (AvUpdate's Updater and Bo);
// not the real servers. As a licence server it refuses every key.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace StandInServer
{
    public class Server
    {
        public const string Prefix = "http://localhost:8741/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _definitions;
        private readonly object _recordSync = new object();

        /// <param name="definitions">The folder of the definition files: each file's version is in FileName.ver
        /// (1 when there is none), and its patches are the files FileName.*.patch.</param>
        /// <param name="settings">The file of the label's online settings (JSON) that the back office answers.</param>
        /// <param name="record">The file that each stats post is appended to, a line each.</param>
        public Server(string definitions, string settings = null, string record = null)
        {
            _definitions = Path.GetFullPath(definitions);
            Settings = settings;
            Record = record;
            _listener.Prefixes.Add(Prefix);
        }

        public string Settings { get; set; }

        public string Record { get; set; }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: StandInServer.exe <definitions folder> [<settings json> [<stats record>]]");
                return;
            }

            var server = new Server(args[0], args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null);
            server.Start();
            Console.WriteLine("Stand-in server listening at " + Prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                NameValueCollection form = HttpUtility.ParseQueryString(body);

                if (path == "/dbvercheck/check_f1.php")
                {
                    Reply(context, Encoding.UTF8.GetBytes(CheckDefinition(form)));
                }
                else if (path == "/backoffice/api.php")
                {
                    Backoffice(context, form["cmd"]);
                }
                else if (path == "/stats/report.php" && Record != null)
                {
                    lock (_recordSync)
                    {
                        File.AppendAllText(Record, body + Environment.NewLine);
                    }
                    Reply(context, Encoding.UTF8.GetBytes("1"));
                }
                else if (path.StartsWith("/db/") && File.Exists(Path.Combine(_definitions, Path.GetFileName(path))))
                {
                    Reply(context, File.ReadAllBytes(Path.Combine(_definitions, Path.GetFileName(path))));
                }
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// The licence commands are refused ("0", and no date); the settings commands answer the
        /// settings file as it is.
        /// </summary>
        private void Backoffice(HttpListenerContext context, string command)
        {
            Console.WriteLine("Back office: " + command);
            switch (command)
            {
                case "checkKey":
                case "checkPreRegisteredComputer":
                case "enableKey":
                case "checkTrialPeriod":
                    Reply(context, Encoding.UTF8.GetBytes("0"));
                    return;
                case "getConfiguration":
                case "getLabelConfiguration":
                    if (Settings != null && File.Exists(Settings))
                    {
                        Reply(context, File.ReadAllBytes(Settings));
                        return;
                    }
                    break;
            }
            context.Response.StatusCode = 404;
            context.Response.Close();
        }

        private static void Reply(HttpListenerContext context, byte[] body)
        {
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// "1|version|link" when this folder holds a newer version, when forcelink=1 or when the client
        /// has none; "0" when the client's copy is current; "ERROR" for a file this folder doesn't hold.
        /// A client that has an older copy is sent the file's patches where there are any.
        /// </summary>
        private string CheckDefinition(NameValueCollection form)
        {
            string name = Path.GetFileName(form["filename"] ?? string.Empty);
            string file = Path.Combine(_definitions, name);
            if (name.Length == 0 || !File.Exists(file))
            {
                return "ERROR: no such file";
            }

            int version = File.Exists(file + ".ver") ? int.Parse(File.ReadAllText(file + ".ver").Trim()) : 1;
            int clientVersion;
            int.TryParse(form["version"], out clientVersion);
            bool force = form["forcelink"] == "1";
            if (!force && clientVersion >= version)
            {
                return "0";
            }

            string[] patches = Directory.GetFiles(_definitions, name + ".*.patch").Select(Path.GetFileName).OrderBy(p => p).ToArray();
            string link = !force && clientVersion > 0 && patches.Length > 0
                ? string.Join("*", patches.Select(p => Prefix + "db/" + p))
                : Prefix + "db/" + name;
            Console.WriteLine("{0}: version {1} for a client at {2}", name, version, clientVersion);
            return string.Format("{0}|{1}|{2}", 1, version, link);
        }
    }
}
