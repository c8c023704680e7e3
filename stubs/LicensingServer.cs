// Stand-in for the product licensing server: an HttpListener on the loopback address given on its
// command line (say http://127.0.0.1:8085). It always refuses: every request gets 403 and one line
// that names what was asked for. It never answers with a licence.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public static class LicensingServer
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("Refusing every licence request at " + args[0]);
            Start(args[0]).Join();
        }

        public static Thread Start(string address)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(address.TrimEnd('/') + "/");
            listener.Start();
            var thread = new Thread(() => { while (true) Refuse(listener.GetContext()); }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        private static void Refuse(HttpListenerContext context)
        {
            string form;
            using (var reader = new StreamReader(context.Request.InputStream))
                form = reader.ReadToEnd();
            // the customer's details (straccount) are not repeated back
            var asked = form.Split('&').Where(field => !field.StartsWith("straccount="));
            byte[] line = Encoding.UTF8.GetBytes("Licence refused for " + string.Join(", ", asked));
            context.Response.StatusCode = 403;
            context.Response.OutputStream.Write(line, 0, line.Length);
            context.Response.Close();
        }
    }
}
