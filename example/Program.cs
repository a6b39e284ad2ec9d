// avvio da console, come farebbe la mainform: discovery, ping, comandi ausiliari, salvataggio
// dotnet run --project example -- <cartella dati> <host:porta[,host:porta...]> [comando ausiliario]
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Garsafen.PTZAssistant.Entities;
using Garsafen.PTZAssistant.Managers;
using Garsafen.PTZAssistant.Onvif;

namespace Garsafen.PTZAssistant.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // args[0] is the data folder, which is created if missing; the log gets its full path,
            // and StorageManager gets the argument exactly as typed. With fewer than two arguments
            // the indexing below throws.
            LogManager.Init(Directory.CreateDirectory(args[0]).FullName);
            StorageManager.Init(args[0]);
            var settings = StorageManager.ReadSettings();
            // A null from ReadDevices becomes an empty array, so the count and the loop also work
            // when nothing has been saved.
            var saved = StorageManager.ReadDevices() ?? new PTZDevice[0];
            Console.WriteLine("Saved devices: " + saved.Count());
            foreach (var device in saved)
            {
                Console.WriteLine("  " + device.Uri + " " + device.Manufacturer);
            }

            var discovery = new DiscoveryManager();
            discovery.StateChanged += (s, e) => Console.WriteLine("StateChanged: " + discovery.Devices.Count() + " device(s)");
            foreach (string address in args[1].Split(','))
            {
                OnvifConnector.DiscoveryAddress = address;
                discovery.Run();
                // le risposte della discovery arrivano in qualche secondo
                Thread.Sleep(3000);
            }

            // ToList copies the device list once, so devices that late replies add during this
            // loop are not visited.
            foreach (var device in discovery.Devices.ToList())
            {
                // The result of Ping is ignored; the line below reads IsOn and Manufacturer from
                // the device after the call.
                DeviceManager.Ping(device);
                var commands = DeviceManager.GetCommands(device).Select(x => x.Command);
                Console.WriteLine(device.IP + " " + device.Uri + " IsOn=" + device.IsOn + " " + device.Manufacturer + ": " + string.Join(", ", commands));
                // The optional third argument is a command string such as tt:Wiper|On, and it is
                // sent to every discovered device.
                if (args.Length > 2)
                {
                    Console.WriteLine("  Execute " + args[2]);
                    DeviceManager.Execute(device, new AuxiliaryCommand { Command = args[2] });
                }
            }
            StorageManager.SaveDevices(discovery.Devices);
            StorageManager.SaveSettings(settings);
        }
    }
}
