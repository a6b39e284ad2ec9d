using System;
using System.Collections.Generic;

namespace Garsafen.PTZAssistant.Entities
{
    public class PTZDevice
    {
        // avvisa chi mostra il dispositivo (mainform) che i suoi dati sono cambiati
        public event EventHandler Changed;

        public string IP { get; set; }
        // indirizzo del device service, chiave della discovery
        public string Uri { get; set; }
        public string Manufacturer { get; set; }
        public bool IsOn { get; set; }
        public IEnumerable<AuxiliaryCommand> AuxiliaryCommands { get; set; }
        public string ConnectorType { get; set; }

        public void Refresh()
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }
    }
}
