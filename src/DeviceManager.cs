/*
 * Routes device operations to the connector that ConnectorManager picks: running an auxiliary
 * command, listing commands and pinging. Execute first loads the device's command list when it is
 * null or empty. Ping skips the connector work for an IP already listed as in progress, but it
 * still refreshes the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garsafen.PTZAssistant.Entities;
using Garsafen.PTZAssistant.Onvif;

namespace Garsafen.PTZAssistant.Managers
{
    public class DeviceManager
    {
        /// <summary>
        /// IP addresses whose ping is running; an address is added before the connector call and
        /// removed after it.
        /// </summary>
        static List<String> ping = new List<string>();
        public static void Execute(PTZDevice device, AuxiliaryCommand command)
        {
            var connector = ConnectorManager.Get(device);

            // ogni qual volta eseguo un comando ricarico i comandi di sistema
            if (device.AuxiliaryCommands == null || device.AuxiliaryCommands.Count() <= 0)
            {
                device.AuxiliaryCommands = connector.GetCommands(device);
            }

            // Only the command itself is inside the try: its failures are logged and not rethrown.
            try
            {
                connector.ExecuteAuxiliary(device, command);
            }
            catch (Exception ex)
            {
                LogManager.Write(ex);
            }
        }

        public static IEnumerable<AuxiliaryCommand> GetCommands(PTZDevice device)
        {
            var connector = ConnectorManager.Get(device);
            return connector.GetCommands(device);
        }

        public static void Ping(PTZDevice device)
        {
            string ip = device.IP;
            if (!ping.Contains(ip))
            {
                ping.Add(ip);
                var connector = ConnectorManager.Get(device);
                device.IsOn = connector.Ping(device);

                if (string.IsNullOrEmpty(device.Manufacturer))
                {
                    connector.GetManufacturer(device);
                }

                ping.Remove(ip);
            }
            device.Refresh();
        }
    }
}
