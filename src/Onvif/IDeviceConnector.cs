/*
 * Operations of a camera protocol client: Discovery reports devices through DeviceChanged, and the
 * other members act on one PTZDevice; Type gives the connector's name, "Onvif" for OnvifConnector.
 */
using System;
using System.Collections.Generic;

using Garsafen.PTZAssistant.Entities;

namespace Garsafen.PTZAssistant.Onvif
{
    public interface IDeviceConnector
    {
        string Type { get; }
        event EventHandler<DeviceEventArgs> DeviceChanged;
        void Discovery();
        bool Ping(PTZDevice device);
        void GetManufacturer(PTZDevice device);
        IEnumerable<AuxiliaryCommand> GetCommands(PTZDevice device);
        void ExecuteAuxiliary(PTZDevice device, AuxiliaryCommand command);
    }
}
