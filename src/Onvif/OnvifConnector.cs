/*
 * Talks ONVIF to cameras. Discovery sends one WS-Discovery Probe over UDP, and a background thread
 * turns the first address of each XAddrs element in the replies into a new PTZDevice, raised
 * through DeviceChanged. Every other operation is a synchronous SOAP 1.2 POST through Call, which
 * wraps the request with Envelope and returns all descendant elements of the reply; Values then
 * picks elements by local name. GetCommands and ExecuteAuxiliary first call GetCapabilities to
 * find the PTZ and Media service addresses. Ping, GetManufacturer and GetCommands log errors and
 * swallow them, while ExecuteAuxiliary lets them reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

using Garsafen.PTZAssistant.Entities;
using Garsafen.PTZAssistant.Managers;

namespace Garsafen.PTZAssistant.Onvif
{
    // client ONVIF: SOAP 1.2 su HTTP, discovery con un Probe WS-Discovery su UDP
    public class OnvifConnector : IDeviceConnector
    {
        // dove va il Probe (host:porta): il gruppo multicast WS-Discovery, o una sola telecamera
        public static string DiscoveryAddress { get; set; } = "239.255.255.250:3702";

        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        static readonly XNamespace WsDiscovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
        static readonly XNamespace DeviceWsdl = "http://www.onvif.org/ver10/device/wsdl";
        static readonly XNamespace MediaWsdl = "http://www.onvif.org/ver10/media/wsdl";
        static readonly XNamespace PtzWsdl = "http://www.onvif.org/ver20/ptz/wsdl";
        /// <summary>
        /// One client is shared by every call of every instance; a call with no answer within 5
        /// seconds throws, and Ping turns that into false.
        /// </summary>
        static HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Raised from the listening thread started by Discovery, not from the caller's thread.
        /// </summary>
        public event EventHandler<DeviceEventArgs> DeviceChanged;

        public string Type
        {
            get { return "Onvif"; }
        }

        public void Discovery()
        {
            // The dn prefix is declared on the Probe itself so that the qualified name in Types
            // resolves. Only NetworkVideoTransmitter devices are asked for.
            var probe = new XElement(WsDiscovery + "Probe",
                new XAttribute(XNamespace.Xmlns + "dn", "http://www.onvif.org/ver10/network/wsdl"),
                new XElement(WsDiscovery + "Types", "dn:NetworkVideoTransmitter"));
            byte[] message = Encoding.UTF8.GetBytes(Envelope(probe,
                new XElement(Addressing + "Action", WsDiscovery.NamespaceName + "/Probe"),
                new XElement(Addressing + "MessageID", "uuid:" + Guid.NewGuid()),
                new XElement(Addressing + "To", "urn:schemas-xmlsoap-org:ws:2005:04:discovery")));

            var endPoint = IPEndPoint.Parse(DiscoveryAddress);
            // The client is not bound beforehand; Send binds it to an ephemeral port and the
            // replies come back to that port, so this same client has to be the one Listen reads
            // from.
            var client = new UdpClient(endPoint.AddressFamily);
            client.Send(message, message.Length, endPoint);
            // le risposte arrivano per qualche secondo: le ascolto senza bloccare il chiamante
            new Thread(() => Listen(client)) { IsBackground = true }.Start();
        }

        void Listen(UdpClient client)
        {
            using (client)
            {
                // Each Receive waits up to 3 s, so discovery ends 3 s after the last reply, when
                // the timeout raises SocketException.
                client.Client.ReceiveTimeout = 3000;
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        // A reply that is not valid XML goes to the general catch, which logs it
                        // and ends the listening.
                        var reply = XDocument.Parse(Encoding.UTF8.GetString(client.Receive(ref from)));
                        foreach (string addresses in Values(reply.Descendants(), "XAddrs"))
                        {
                            string uri = addresses.Trim().Split(' ')[0];
                            // Each match creates a fresh PTZDevice; repeated replies for the same
                            // Uri are not filtered here.
                            var device = new PTZDevice { Uri = uri, IP = new Uri(uri).Host, ConnectorType = Type };
                            if (DeviceChanged != null)
                            {
                                DeviceChanged(this, new DeviceEventArgs { Device = device });
                            }
                        }
                    }
                }
                catch (SocketException)
                {
                    // nessuna altra risposta: discovery finita
                }
                catch (Exception ex)
                {
                    LogManager.Write(ex);
                }
            }
        }

        public bool Ping(PTZDevice device)
        {
            try
            {
                // Any exception (refused connection, timeout, Fault) makes the result false.
                Call(device.Uri, new XElement(DeviceWsdl + "GetSystemDateAndTime"));
                return true;
            }
            catch (Exception ex)
            {
                LogManager.Write(ex);
                return false;
            }
        }

        public void GetManufacturer(PTZDevice device)
        {
            try
            {
                var reply = Call(device.Uri, new XElement(DeviceWsdl + "GetDeviceInformation"));
                // If the reply has no Manufacturer element, First throws; the error is logged and
                // Manufacturer keeps its old value.
                device.Manufacturer = Values(reply, "Manufacturer").First();
            }
            catch (Exception ex)
            {
                LogManager.Write(ex);
            }
        }

        public IEnumerable<AuxiliaryCommand> GetCommands(PTZDevice device)
        {
            try
            {
                // This makes two calls, capabilities first and then GetNodes at the PTZ address.
                // The result holds every AuxiliaryCommands value of every node, in document order,
                // and an empty list on any error.
                var nodes = Call(XAddr(GetCapabilities(device), "PTZ"), new XElement(PtzWsdl + "GetNodes"));
                return Values(nodes, "AuxiliaryCommands").Select(x => new AuxiliaryCommand { Command = x }).ToList();
            }
            catch (Exception ex)
            {
                LogManager.Write(ex);
                return new List<AuxiliaryCommand>();
            }
        }

        public void ExecuteAuxiliary(PTZDevice device, AuxiliaryCommand command)
        {
            // This makes three calls and has no catch, so a Fault arrives at the caller as
            // InvalidOperationException.
            var capabilities = GetCapabilities(device);
            var profiles = Call(XAddr(capabilities, "Media"), new XElement(MediaWsdl + "GetProfiles"));
            // The first profile's token is used. If there is no Profiles element, First throws; if
            // the token attribute is missing, a NullReferenceException follows.
            string token = profiles.First(x => x.Name.LocalName == "Profiles").Attribute("token").Value;
            Call(XAddr(capabilities, "PTZ"), new XElement(PtzWsdl + "SendAuxiliaryCommand",
                new XElement(PtzWsdl + "ProfileToken", token),
                new XElement(PtzWsdl + "AuxiliaryData", command.Command)));
        }

        static List<XElement> GetCapabilities(PTZDevice device)
        {
            return Call(device.Uri, new XElement(DeviceWsdl + "GetCapabilities", new XElement(DeviceWsdl + "Category", "All")));
        }

        // l'indirizzo di un servizio (Media, PTZ) nella risposta di GetCapabilities
        static string XAddr(IEnumerable<XElement> capabilities, string service)
        {
            return Values(capabilities.Where(x => x.Name.LocalName == service).Elements(), "XAddr").First();
        }

        // le telecamere scelgono i propri prefissi: leggo per nome locale
        static IEnumerable<string> Values(IEnumerable<XElement> elements, string name)
        {
            // Value joins all the text beneath the element, including that of nested children.
            return elements.Where(x => x.Name.LocalName == name).Select(x => x.Value);
        }

        static string Envelope(XElement body, params XElement[] header)
        {
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Header", header), new XElement(Soap + "Body", body));
            // With no header elements the Header stays empty. DisableFormatting keeps indentation
            // whitespace out of the message.
            return envelope.ToString(SaveOptions.DisableFormatting);
        }

        // una chiamata SOAP: gli elementi della risposta, o un'eccezione con il testo del Fault
        static List<XElement> Call(string address, XElement request)
        {
            var content = new StringContent(Envelope(request), Encoding.UTF8, "application/soap+xml");
            var response = http.Send(new HttpRequestMessage(HttpMethod.Post, address) { Content = content });
            // The body is parsed before the status is checked, so that a Fault's Text can go into
            // the exception; an error body that is not XML throws an XML exception instead.
            var reply = XDocument.Load(response.Content.ReadAsStream()).Descendants().ToList();
            if (!response.IsSuccessStatusCode)
            {
                // For example, a Fault reason "Not supported: SendAuxiliaryCommand profile_1
                // tt:Lamp|Blink" gives "SOAP Fault: Not supported: SendAuxiliaryCommand profile_1
                // tt:Lamp|Blink".
                throw new InvalidOperationException("SOAP Fault: " + string.Join(" ", Values(reply, "Text")));
            }
            return reply;
        }
    }
}
