// Stand-in for the back-end server that sends the agent its policies and receives its results,
// for running the agent off its real network. Usage: Server.exe <prefix> <folder>, the prefix
// on 127.0.0.1 (http://127.0.0.1:8085/).
// POST: appends {"path":..., "body":...} as one line to <folder>/received.jsonl, then answers
// with <folder>/<value>.json for the first top-level string value of the body that has such a
// file, else 200 with an empty body.
// GET: answers the file at the URL path under the folder (a folder answers its index file),
// else 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    static class Program
    {
        static readonly object ReceivedLock = new object();

        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0] + ", replies from " + folder);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Answer(context, folder));
            }
        }

        static void Answer(HttpListenerContext context, string folder)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string reply = null;
                int status = 200;

                if (context.Request.HttpMethod == "POST")
                {
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }

                    JToken parsed = null;
                    try
                    {
                        parsed = JToken.Parse(body);
                    }
                    catch (JsonException)
                    {
                    }

                    JObject line = new JObject { { "path", path }, { "body", parsed ?? body } };
                    lock (ReceivedLock)
                    {
                        File.AppendAllText(Path.Combine(folder, "received.jsonl"), line.ToString(Formatting.None) + "\n");
                    }

                    JObject command = parsed as JObject;
                    if (command != null)
                    {
                        reply = command.Properties()
                            .Where(p => p.Value.Type == JTokenType.String)
                            .Select(p => Path.Combine(folder, (string)p.Value + ".json"))
                            .FirstOrDefault(File.Exists);
                    }
                }
                else
                {
                    reply = Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/'));
                    if (Directory.Exists(reply))
                    {
                        reply = Path.Combine(reply, "index");
                    }
                    if (!File.Exists(reply))
                    {
                        reply = null;
                        status = 404;
                    }
                }

                Console.WriteLine(context.Request.HttpMethod + " " + path + " -> " + (reply ?? status.ToString()));
                byte[] data = reply == null ? new byte[0] : File.ReadAllBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }
}
