/*
 * Event data carrying the PTZDevice that a connector reports.
 */
using System;

namespace Garsafen.PTZAssistant.Entities
{
    public class DeviceEventArgs : EventArgs
    {
        public PTZDevice Device { get; set; }
    }
}
