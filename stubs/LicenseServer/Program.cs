// Stand-in for the vendor's licence server, which these machines can't reach. It listens on the
// loopback prefix given on its command line (for example http://127.0.0.1:8765/) and always
// refuses: every request gets ok false, status Trial and a reason, and never a token.
using System;
using System.Net;
using System.Text;

namespace LicenseServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Refusing licence server stand-in listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] answer = Encoding.UTF8.GetBytes("{\"ok\":false,\"status\":\"Trial\",\"reason\":\"This licence server stand-in issues no licence\"}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
