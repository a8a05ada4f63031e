// Stand-in for the MediaDevices package and the MTP device it drives. The package works only on
// Windows, so on other systems PBEx is built against this, and a device is a folder: each
// subfolder of the folder that MEDIADEVICES_ROOT names is one connected device, its name the
// FriendlyName, and <name>.properties beside it (Key=Value lines) holds its other properties.
// Device paths use backslashes and "\" is the device's root. Only what PBEx calls is here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MediaDevices
{
    /// <summary>
    /// The portable device types.
    /// </summary>
    public enum DeviceType
    {
        Generic,
        Camera,
        MediaPlayer,
        Phone,
        Video,
        PersonalInformationManager,
        AudioRecorder
    }

    /// <summary>
    /// Size and creation time of a file or folder on the device.
    /// </summary>
    public class MediaFileInfo
    {
        public ulong Length { get; set; }
        public DateTime? CreationTime { get; set; }
    }

    /// <summary>
    /// One device: a folder, with its properties read from the .properties file beside it when it
    /// is found. The file calls fail unless the device is connected.
    /// </summary>
    public class MediaDevice : IDisposable
    {
        private string Folder;
        private Dictionary<string, string> Properties = new Dictionary<string, string>();
        private bool Connected = false;

        private MediaDevice(string folder)
        {
            Folder = folder;
            if (File.Exists(folder + ".properties"))
            {
                foreach (string line in File.ReadAllLines(folder + ".properties"))
                {
                    int equals = line.IndexOf('=');
                    if (equals > 0)
                    {
                        Properties[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
            }
        }

        /// <summary>
        /// One device for each subfolder of MEDIADEVICES_ROOT, ordered by name; none when the
        /// variable is unset or empty.
        /// </summary>
        public static IEnumerable<MediaDevice> GetDevices()
        {
            List<MediaDevice> devices = new List<MediaDevice>();
            string root = Environment.GetEnvironmentVariable("MEDIADEVICES_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                return devices;
            }
            foreach (string folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.Ordinal))
            {
                devices.Add(new MediaDevice(folder));
            }
            return devices;
        }

        /// <summary>
        /// A property that the .properties file does not hold reads as an empty string.
        /// </summary>
        private string Property(string key)
        {
            string value;
            return Properties.TryGetValue(key, out value) ? value : "";
        }

        public string FriendlyName { get { return Path.GetFileName(Folder); } }
        public string Description { get { return Property("Description"); } }
        public string DeviceId { get { return Property("DeviceId"); } }
        public string FirmwareVersion { get { return Property("FirmwareVersion"); } }
        public string Manufacturer { get { return Property("Manufacturer"); } }
        public string Model { get { return Property("Model"); } }
        public string PnPDeviceID { get { return Property("PnPDeviceID"); } }
        public string SerialNumber { get { return Property("SerialNumber"); } }

        public DeviceType DeviceType
        {
            get
            {
                DeviceType type;
                return Enum.TryParse(Property("DeviceType"), out type) ? type : DeviceType.Generic;
            }
        }

        /// <summary>
        /// Fails when the device's folder is gone, as when a device has been unplugged.
        /// </summary>
        public void Connect()
        {
            if (!Directory.Exists(Folder))
            {
                throw new IOException("The device " + FriendlyName + " is not attached.");
            }
            Connected = true;
        }

        public void Disconnect()
        {
            Connected = false;
        }

        public void Dispose()
        {
            Connected = false;
        }

        /// <summary>
        /// Turns a device path such as "\DCIM\a.jpg" into the file's path inside the device's
        /// folder.
        /// </summary>
        private string LocalPath(string path)
        {
            if (!Connected)
            {
                throw new InvalidOperationException("The device " + FriendlyName + " is not connected.");
            }
            return Path.Combine(Folder, path.Trim('\\').Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The full device paths of the given entries of the folder at path, ordered by name.
        /// </summary>
        private static IEnumerable<string> DevicePaths(string path, string[] entries)
        {
            List<string> paths = new List<string>();
            foreach (string entry in entries.OrderBy(e => e, StringComparer.Ordinal))
            {
                paths.Add(path.TrimEnd('\\') + "\\" + Path.GetFileName(entry));
            }
            return paths;
        }

        public IEnumerable<string> EnumerateDirectories(string path)
        {
            return DevicePaths(path, Directory.GetDirectories(LocalPath(path)));
        }

        public IEnumerable<string> EnumerateFiles(string path)
        {
            return DevicePaths(path, Directory.GetFiles(LocalPath(path)));
        }

        public MediaFileInfo GetFileInfo(string path)
        {
            string local = LocalPath(path);
            if (File.Exists(local))
            {
                FileInfo file = new FileInfo(local);
                return new MediaFileInfo() { Length = (ulong)file.Length, CreationTime = file.CreationTime };
            }
            if (Directory.Exists(local))
            {
                return new MediaFileInfo() { Length = 0, CreationTime = Directory.GetCreationTime(local) };
            }
            throw new FileNotFoundException(path + " is not on the device " + FriendlyName + ".");
        }

        public void DownloadFile(string source, string destination)
        {
            File.Copy(LocalPath(source), destination);
        }

        public void UploadFile(string source, string destination)
        {
            File.Copy(source, LocalPath(destination));
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(LocalPath(path));
        }

        public void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(LocalPath(path), recursive);
        }

        public void DeleteFile(string path)
        {
            string local = LocalPath(path);
            if (!File.Exists(local))
            {
                throw new FileNotFoundException(path + " is not on the device " + FriendlyName + ".");
            }
            File.Delete(local);
        }
    }
}
