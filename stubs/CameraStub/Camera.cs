// Stand-in for an ONVIF PTZ network camera (a device, not rebuilt here). It answers the WS-Discovery
// Probe on 127.0.0.1 with its device service address, and over HTTP the device, media and PTZ
// operations that OnvifConnector uses, from its arguments; an unknown command gets a SOAP Fault.
// dotnet run --project stubs/CameraStub -- <udp port> <http port> <manufacturer> [auxiliary command...]
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace CameraStub
{
    public class Camera : IDisposable
    {
        readonly UdpClient udp;
        readonly HttpListener http = new HttpListener();
        readonly string address, manufacturer;
        readonly string[] commands;

        public string LastCommand { get; private set; }

        public Camera(int udpPort, int httpPort, string manufacturer, params string[] commands)
        {
            address = "http://127.0.0.1:" + httpPort + "/onvif/";
            this.manufacturer = manufacturer;
            this.commands = commands;
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            http.Prefixes.Add(address);
            http.Start();
            new Thread(AnswerProbes) { IsBackground = true }.Start();
            new Thread(AnswerRequests) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (var camera = new Camera(int.Parse(args[0]), int.Parse(args[1]), args[2], args.Skip(3).ToArray()))
            {
                Console.WriteLine("Camera stand-in: probe at 127.0.0.1:" + args[0] + ", " + camera.address + "device_service");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            udp.Close();
            http.Close();
        }

        void AnswerProbes()
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = null;
                    var probe = XDocument.Parse(Encoding.UTF8.GetString(udp.Receive(ref sender))).Descendants();
                    // Any Probe is answered whatever its Types filter, whereas a WS-Discovery
                    // target answers only Probes whose types it matches. The ProbeMatch also
                    // leaves out the EndpointReference, Types, Scopes and MetadataVersion that
                    // WS-Discovery requires.
                    if (probe.Any(x => x.Name.LocalName == "Probe"))
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(Envelope("<a:RelatesTo>" + probe.First(x => x.Name.LocalName == "MessageID").Value
                            + "</a:RelatesTo>", "<d:ProbeMatches><d:ProbeMatch><d:XAddrs>" + address + "device_service</d:XAddrs></d:ProbeMatch></d:ProbeMatches>"));
                        udp.Send(reply, reply.Length, sender);
                    }
                }
            }
            catch (Exception)
            {
                // socket chiuso da Dispose
            }
        }

        void AnswerRequests()
        {
            while (http.IsListening)
            {
                try
                {
                    Answer(http.GetContext());
                }
                catch (Exception)
                {
                }
            }
        }

        void Answer(HttpListenerContext context)
        {
            var operation = XDocument.Load(context.Request.InputStream).Descendants().First(x => x.Name.LocalName == "Body").Elements().First();
            string name = operation.Name.LocalName, inner = null;
            string[] arguments = operation.Elements().Select(x => x.Value).ToArray();
            // ogni operazione risponde solo all'indirizzo del suo servizio
            switch (context.Request.Url.AbsolutePath + " " + name)
            {
                case "/onvif/device_service GetSystemDateAndTime":
                    inner = "<SystemDateAndTime><tt:DateTimeType>Manual</tt:DateTimeType><tt:DaylightSavings>false</tt:DaylightSavings></SystemDateAndTime>";
                    break;
                case "/onvif/device_service GetDeviceInformation":
                    inner = "<Manufacturer>" + SecurityElement.Escape(manufacturer) + "</Manufacturer><Model>Camera stand-in</Model>";
                    break;
                // The Category argument is ignored and the same three services are always listed,
                // while a real device lists only the category that was requested.
                case "/onvif/device_service GetCapabilities":
                    inner = "<Capabilities>" + string.Concat(new[] { "Device", "Media", "PTZ" }.Select(x =>
                        "<tt:" + x + "><tt:XAddr>" + address + x.ToLower() + "_service</tt:XAddr></tt:" + x + ">")) + "</Capabilities>";
                    break;
                case "/onvif/media_service GetProfiles":
                    inner = "<Profiles token=\"profile_1\"><tt:Name>main</tt:Name></Profiles>";
                    break;
                case "/onvif/ptz_service GetNodes":
                    inner = "<PTZNode token=\"node_1\">" + string.Concat(commands.Select(x =>
                        "<tt:AuxiliaryCommands>" + SecurityElement.Escape(x) + "</tt:AuxiliaryCommands>")) + "</PTZNode>";
                    break;
                case "/onvif/ptz_service SendAuxiliaryCommand":
                    if (arguments[0] == "profile_1" && commands.Contains(arguments[1]))
                    {
                        Console.WriteLine("SendAuxiliaryCommand " + arguments[1]);
                        LastCommand = arguments[1];
                        inner = "<AuxiliaryResponse>" + SecurityElement.Escape(arguments[1]) + "</AuxiliaryResponse>";
                    }
                    break;
            }
            string body = inner != null
                ? "<" + name + "Response xmlns=\"" + operation.Name.NamespaceName + "\">" + inner + "</" + name + "Response>"
                : "<s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code><s:Reason><s:Text xml:lang=\"en\">Not supported: "
                    + SecurityElement.Escape(name + " " + string.Join(" ", arguments)) + "</s:Text></s:Reason></s:Fault>";
            byte[] bytes = Encoding.UTF8.GetBytes(Envelope("", body));
            context.Response.StatusCode = inner != null ? 200 : 500;
            context.Response.ContentType = "application/soap+xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Envelope(string header, string body)
        {
            return "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\""
                + " xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:tt=\"http://www.onvif.org/ver10/schema\">"
                + "<s:Header>" + header + "</s:Header><s:Body>" + body + "</s:Body></s:Envelope>";
        }
    }
}
