namespace Garsafen.PTZAssistant.Entities
{
    public class AuxiliaryCommand
    {
        // la stringa che la telecamera elenca e riceve, es. tt:Wiper|On
        public string Command { get; set; }
    }
}
