/*
 * Persists the device list and application settings as JSON, encrypted with EncryptManager's
 * default key, in files under the folder set by Init. Read and Save create the target folder if
 * needed and log any failure instead of throwing, so a missing or unreadable file reads as null.
 * ReadSettings turns that null into default settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

using Garsafen.PTZAssistant.Entities;

namespace Garsafen.PTZAssistant.Managers
{
    public class StorageManager
    {
        public const string DeviceFileName = "devices.dat";
        public const string SettingsFileName = "settings.dat";
        private static string DirectoryPath { get { return directory; } }
        static string directory;
        public static void Init(string path)
        {
            // Must be called before the parameterless read and save methods. With no folder set,
            // Path.Combine receives null and throws outside their try blocks, while ReadSettings
            // returns defaults because Directory.Exists is false for null.
            directory = path;
        }

        private static void CheckPath(string path)
        {
            // This local hides the static directory field and holds the folder of the given file
            // path.
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        public static IEnumerable<PTZDevice> ReadDevices()
        {
            string path = Path.Combine(DirectoryPath, DeviceFileName);
            return ReadDevices(path);
        }

        public static IEnumerable<PTZDevice> ReadDevices(string importPath)
        {
            var devices = Read<IEnumerable<PTZDevice>>(importPath);
            if (devices != null)
            {
                foreach (var item in devices)
                {
                    // Power state and cached auxiliary commands are reset on load: devices start
                    // off, and DeviceManager.Execute reloads the commands because the list is
                    // null.
                    item.IsOn = false;
                    item.AuxiliaryCommands = null;
                }
            }
            return devices;
        }

        public static void SaveDevices(IEnumerable<PTZDevice> devices)
        {
            string path = Path.Combine(DirectoryPath, DeviceFileName);
            Save(devices, path);
        }

        public static ApplicationSettings ReadSettings()
        {
            ApplicationSettings ret = null;
            if (Directory.Exists(DirectoryPath))
            {
                string path = Path.Combine(DirectoryPath, SettingsFileName);
                ret = Read<ApplicationSettings>(path);
            }

            if (ret == null)
                ret = new ApplicationSettings();

            return ret;
        }

        public static void SaveSettings(ApplicationSettings settings)
        {
            string path = Path.Combine(DirectoryPath, SettingsFileName);
            Save(settings, path);
        }

        public static T Read<T>(string path) where T: class
        {
            T ret = default(T);
            try
            {
                CheckPath(path);
                string text = File.ReadAllText(path);
                string json = EncryptManager.Decrypt(text);
                ret = JsonConvert.DeserializeObject<T>(json);
            }
            catch(Exception ex)
            {
                LogManager.Write(ex);
            }
            return ret;
        }

        public static void Save(object item, string path)
        {
            try
            {
                CheckPath(path);
                string json = JsonConvert.SerializeObject(item);
                // If encryption fails, Encrypt returns an empty string, and that empty string is
                // written over the file.
                string text = EncryptManager.Encrypt(json);
                File.WriteAllText(path, text);
            }
            catch (Exception ex)
            {
                LogManager.Write(ex);
            }
        }
    }
}
