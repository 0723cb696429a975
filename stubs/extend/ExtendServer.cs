// Stand-in for the remote channel server that TVServices.Core.ExtendClient asks: a small HTTP
// server bound to 127.0.0.1 on the port it is given. It answers
//   /service/services?method=channel.list   with the channels of the channel list file it is given
//   /service/services?method=channel.stream with a stream of empty transport packets for those ids
// and with <rsp stat="fail"> when the file cannot be read, or for any other method or id.
// Usage: mono ExtendServer.exe PORT CHANNEL-LIST-FILE
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace ExtendServer
{
    public class Server
    {
        private HttpListener listener = new HttpListener();
        private string channelFile;

        public Server(int port, string channelFile)
        {
            this.channelFile = channelFile;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/service/");
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
            }
            catch (Exception)
            {
                return; // stopped
            }
            listener.BeginGetContext(OnRequest, null);
            string contentType;
            byte[] body = Answer(context.Request.QueryString["method"], context.Request.QueryString["channel_id"], out contentType);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private byte[] Answer(string method, string channelId, out string contentType)
        {
            contentType = "text/xml; charset=utf-8";
            XmlDocument channels = new XmlDocument();
            try
            {
                channels.Load(channelFile);
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
            if (method == "channel.list")
            {
                return Encoding.UTF8.GetBytes("<rsp stat=\"ok\"><channels>" + channels.DocumentElement.InnerXml + "</channels></rsp>");
            }
            if (method == "channel.stream")
            {
                foreach (XmlNode id in channels.SelectNodes("/channels/channel/id"))
                {
                    if (id.InnerText == channelId)
                    {
                        contentType = "video/mp2t";
                        return NullPackets(100);
                    }
                }
            }
            return Fail("unknown method or channel");
        }

        private static byte[] Fail(string message)
        {
            XmlDocument rsp = new XmlDocument();
            rsp.LoadXml("<rsp stat=\"fail\"><err/></rsp>");
            ((XmlElement)rsp.DocumentElement.FirstChild).SetAttribute("msg", message);
            return Encoding.UTF8.GetBytes(rsp.OuterXml);
        }

        // MPEG transport stream packets of the null PID 0x1FFF
        private static byte[] NullPackets(int count)
        {
            byte[] packets = new byte[188 * count];
            for (int i = 0; i < packets.Length; i += 188)
            {
                packets[i] = 0x47;
                packets[i + 1] = 0x1F;
                packets[i + 2] = 0xFF;
                packets[i + 3] = 0x10;
            }
            return packets;
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Remote channel server stand-in on http://127.0.0.1:" + args[0] + "/service/services");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
