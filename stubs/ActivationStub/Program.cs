// ActivationStub: a stand-in for Tachyon's activation server, for tests and for trying the
// activation path without the real server. It is not that server and knows no keys.
//
// It listens on http://127.0.0.1:PORT/ (loopback only) and answers every request with
// {"Result":"UnknownKey"}, so every key is refused. It never returns a signed key.
// The app sends a POST of JSON {"Key": online key, "Machine": PC code}; this stand-in does not
// read it. Point the app at it with TACHYON_ACTIVATION_URL=http://127.0.0.1:PORT/
//
// Usage: ActivationStub.exe PORT   (runs until Enter is pressed or the process is ended)
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace ActivationStub
{
    public static class Stub
    {
        public const string Refusal = "{\"Result\":\"UnknownKey\"}";

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Usage: ActivationStub PORT");
                return 2;
            }
            using (HttpListener listener = Start(port))
            {
                Console.WriteLine("Refusing activation stand-in on http://127.0.0.1:" + port + "/ (every key: UnknownKey). Enter stops it.");
                // Without a console to read (started in the background) it runs until ended.
                if (Console.In.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>Starts listening on loopback and answers requests on a background thread until the listener is closed.</summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var thread = new Thread(() => Serve(listener)) { IsBackground = true };
            thread.Start();
            return listener;
        }

        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                byte[] body = Encoding.UTF8.GetBytes(Refusal);
                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
