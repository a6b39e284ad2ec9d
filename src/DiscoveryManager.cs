/*
 * Starts discovery on every connector and gathers the devices they report into one list,
 * de-duplicated by Uri. Run may be called more than once: each DiscoveryManager subscribes to a
 * connector type's DeviceChanged only once, but it restarts discovery on every call. Each reported
 * device is pinged through its connector, and StateChanged then tells the listener to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garsafen.PTZAssistant.Entities;
using Garsafen.PTZAssistant.Onvif;

namespace Garsafen.PTZAssistant.Managers
{
    public class DiscoveryManager
    {
        public event EventHandler StateChanged;
        List<PTZDevice> devices = new List<PTZDevice>();
        public IEnumerable<PTZDevice> Devices
        {
            // Returns the live list, not a copy, so it grows as discovery reports devices.
            get { return devices; }
        }

        List<IDeviceConnector> avviati = new List<IDeviceConnector>();
        public void Run()
        {
            foreach (var con in ConnectorManager.GetConnectors())
            {
                // avvio le discovery di ogni connettore (tipologia di telecamera) una sola volta
                if (avviati.FirstOrDefault(x => x.Type == con.Type) == null)
                {
                    avviati.Add(con);
                    con.DeviceChanged += new EventHandler<DeviceEventArgs>(connector_DeviceChanged);
                }
                con.Discovery();
            }
        }

        void connector_DeviceChanged(object sender, DeviceEventArgs e)
        {
            IDeviceConnector connector = sender as IDeviceConnector;
            // Discovery e pingtrovano un dispositivo
            if (e.Device != null)
            {
                lock (devices)
                {
                    // A device already known by Uri keeps its existing instance, and that instance
                    // is the one pinged.
                    var device = devices.FirstOrDefault(x => x.Uri == e.Device.Uri);
                    if (device == null)
                    {
                        devices.Add(e.Device);
                        device = e.Device;
                    }
                    connector.Ping(device);
                }
            }
 
            // Notifo al chiamante (mainform) che si devono aggiornare i dati
            if (this.StateChanged != null)
            {
                StateChanged(this, null);
            }
        }
    }
}
