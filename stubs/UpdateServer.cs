// Stand-in for the update server, the IM key delivery web service and A3, on one loopback port:
// mono UpdateServer.exe <port> <folder served> <reports file>; each IMKeyDeliverySuccess post is recorded.
using System;
using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// Answers requests one at a time, forever: IMKeyDeliverySuccess posts always get true whatever
/// their body, /A3 gets fixed text, other paths get files under the folder, else 404.
/// </summary>
static class UpdateServer
{
    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string path = context.Request.Url.AbsolutePath;
            string file = Path.Combine(args[1], Uri.UnescapeDataString(path.TrimStart('/')));
            byte[] answer = new byte[0];
            if (context.Request.HttpMethod == "POST" && path.EndsWith("/IMKeyDeliverySuccess"))
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    File.AppendAllText(args[2], reader.ReadToEnd() + "\n");
                }
                context.Response.ContentType = "text/xml";
                answer = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<boolean xmlns=\"http://tempuri.org/\">true</boolean>");
            }
            else if (path == "/A3")
            {
                answer = Encoding.UTF8.GetBytes("A3 authentication is up");
            }
            else if (File.Exists(file))
            {
                answer = File.ReadAllBytes(file);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
