// Cisco UCCX server stand-in: a plain HTTP responder on loopback for the connector's UCCX extension.
// "GET <prefix>agent/<id>" with HTTP basic authentication answers the agent's element from the data file
// (read again for every request): 200 with the <agent> XML, 404 for an unknown agent, 401 for a wrong user.
// Start: mono UccxServer.exe <data file>   (stubs/UccxServer/uccx.xml)
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace UccxServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add((string)XElement.Load(args[0]).Attribute("prefix"));
            listener.Start();
            Console.WriteLine("UCCX stand-in listening on " + listener.Prefixes.First());
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                XElement data = XElement.Load(args[0]);
                string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(data.Attribute("user").Value + ":" + data.Attribute("password").Value));
                string id = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Split('/').Last());
                XElement agent = data.Elements("agent").FirstOrDefault(a => (string)a.Attribute("id") == id);
                string body = string.Empty;
                if (context.Request.Headers["Authorization"] != expected)
                    context.Response.StatusCode = 401;
                else if (agent == null || !context.Request.Url.AbsolutePath.Contains("/agent/"))
                    context.Response.StatusCode = 404;
                else
                    body = agent.ToString();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + context.Response.StatusCode);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
