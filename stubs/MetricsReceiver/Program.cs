/*
 * STUB. Stands in for Tallelin's product-metrics server (the endpoint Localfy's ProductMetrics
 * posts to; the consent texts say Cloudflare fronts it), which cannot be had here. It listens on
 * http://127.0.0.1:<port>/ and stores the body of every POST as one file in a folder, answering
 * 204, so a run or a test can read what Localfy sent. Point Localfy at it with
 * LOCALFY_METRICS_ENDPOINT=http://127.0.0.1:<port>/.
 *
 * Usage: MetricsReceiver <port> <folder>   (stops on Enter)
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Veltator.Localfy.Stubs
{
    public sealed class MetricsReceiver : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly Thread worker;
        private int received;

        public MetricsReceiver(int port, string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            worker = new Thread(Serve) { IsBackground = true, Name = "Metrics receiver" };
            worker.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                using (var body = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(body);
                    if (context.Request.HttpMethod == "POST")
                    {
                        int number = Interlocked.Increment(ref received);
                        // Written beside the final name and moved, so a reader never sees half a request.
                        string path = Path.Combine(folder, number.ToString("D4") + ".txt");
                        File.WriteAllBytes(path + ".part", body.ToArray());
                        File.Move(path + ".part", path);
                        context.Response.StatusCode = 204;
                    }
                    else context.Response.StatusCode = 405;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static void Main(string[] args)
        {
            if (args.Length != 2) { Console.Error.WriteLine("Usage: MetricsReceiver <port> <folder>"); Environment.Exit(2); }
            using (new MetricsReceiver(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Receiving metrics on http://127.0.0.1:" + args[0] + "/ into " + args[1] + ". Press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
