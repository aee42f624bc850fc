// Stand-in for the SMS gateway that the SMS_API setting names (none can be had here): an HTTP
// server on 127.0.0.1 that takes "mobile" and "message" from the query of a GET, keeps each
// message as a line of outbox.txt beside this program, and answers with what it received.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SmsGateway
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string outbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outbox.txt");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("SMS gateway stand-in listening on 127.0.0.1:" + port);
            for (int id = 1; ; id++)
            {
                var context = listener.GetContext();
                string mobile = context.Request.QueryString["mobile"];
                string message = context.Request.QueryString["message"];
                string reply;
                if (string.IsNullOrEmpty(mobile) || message == null)
                {
                    context.Response.StatusCode = 400;
                    reply = "ERROR: mobile and message are required";
                }
                else
                {
                    File.AppendAllText(outbox, id + "\t" + mobile + "\t" + message + Environment.NewLine);
                    reply = "OK " + id + ": sent to " + mobile + ": " + message;
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
