/*
 * Holds the shared list of device connectors, lazily filled with one OnvifConnector, and returns
 * the one whose Type matches a device's ConnectorType.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garsafen.PTZAssistant.Entities;
using Garsafen.PTZAssistant.Onvif;

namespace Garsafen.PTZAssistant.Managers
{
    public class ConnectorManager
    {
        static List<IDeviceConnector> connectors = new List<IDeviceConnector>();
        internal static IEnumerable<IDeviceConnector> GetConnectors()
        {
            if (connectors.Count == 0)
            {
                connectors.Add(new OnvifConnector());
            }
            return connectors;
        }

        internal static IDeviceConnector Get(PTZDevice device)
        {
            // Fills the list if it is empty; the result is null when no Type matches.
            GetConnectors();
            return connectors.FirstOrDefault(x => x.Type == device.ConnectorType);
        }
    }
}
