/*
 * Exposes MTP devices, through the MediaDevices library, to a host that calls static methods, gets
 * int status codes back, and receives text through raw pointers to UTF-16 buffers. To list
 * devices, ExamineMTP fills a shared name list, NextMTPEntry moves a cursor, MTPEntryName reads
 * the current name and FinishMTP clears the list. OpenMTP binds a connected device to a numbered
 * slot in a 1000-entry array, and each later call passes that slot number; per-slot directory
 * listings use the same Examine, Next, read, Finish cursor pattern against the slot's
 * CurrentDirectory. Each method taking ErrorOutput catches its exceptions and writes the message
 * there, cut to 120 characters and null-terminated, then returns 0 or DeviceType.Generic.
 * ExamineMTP and OpenMTP register an AssemblyResolve handler that loads MediaDevices from an
 * embedded resource.
 */
using MediaDevices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;

/// <summary>
/// All state is static, so every call from the host shares one device list and one slot array for
/// the life of the process.
/// </summary>
class PBEx
{
    /// <summary>
    /// A cursor of -1 means "before the first entry". NextMTPEntry increments it before testing, so
    /// its first call after ExamineMTP lands on index 0.
    /// </summary>
    public static int CurrentArrayPosition_Devices = -1;
    /// <summary>
    /// Stays null until the first _ExamineMTP. NextMTPEntry, FinishMTP or MTPEntryName called
    /// before then throw NullReferenceException, and that is reported through ErrorOutput.
    /// </summary>
    public static List<DeviceData> Devices;
    /// <summary>
    /// Holds only the friendly name copied from each enumerated device; no device object is kept
    /// for the listing.
    /// </summary>
    public class DeviceData
    {
        public string FriendlyName { get; set; }
    }

    /// <summary>
    /// Slots are indexed by the ID the host passes and are created only by _OpenMTP. An ID outside
    /// 0 to 999 makes the array access throw IndexOutOfRangeException, which each caller reports as
    /// an error.
    /// </summary>
    public static PBIDObjectData[] PBIDObject = new PBIDObjectData[1000];

    /// <summary>
    /// Per-slot state: the connected device, the current directory listing with its cursor, and the
    /// directory that ExamineMTPDirectory lists.
    /// </summary>
    public class PBIDObjectData
    {
        public MediaDevice Device;
        public List<Files> Files;
        /// <summary>
        /// ExamineMTPDirectory sets this to the number of directories plus files from its counting
        /// pass. The entry cursor is bounded by Files.Count instead.
        /// </summary>
        public int Files_Count = 0;

        /// <summary>
        /// Same before-first convention as CurrentArrayPosition_Devices: -1 until
        /// NextMTPDirectoryEntry first moves it to 0.
        /// </summary>
        public int CurrentArrayPosition_Files = -1;

        /// <summary>
        /// A new slot starts at the device root. SetMTPDirectory also maps an empty path to this
        /// value, and reopening or closing a slot leaves it unchanged.
        /// </summary>
        public string CurrentDirectory = @"\";
    }

    /// <summary>
    /// ExamineMTPDirectory fills only Name and IsDirectory, so Attributes, LastWriteTime and Length
    /// keep their defaults. Name is used as a full device path: MTPDirectoryEntryName strips it
    /// down with GetFileName, and the size and date methods pass it whole to GetFileInfo.
    /// </summary>
    public class Files
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public int Attributes { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Length { get; set; }
    }

    /// <summary>
    /// The runtime calls this when it cannot find an assembly. Only a request whose simple name is
    /// MediaDevices is served; for any other, the handler returns null and the runtime's normal
    /// failure goes ahead.
    /// </summary>
    private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        // The simple name is the display name's text before its first comma, so a request like
        // "MediaDevices, Culture=neutral, ..." matches whatever version or key it carries.
        if (args.Name.Substring(0, args.Name.IndexOf(",")) == "MediaDevices")
        {
            using Stream MediaDevicesStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PBEx.MediaDevices.dll");
            // Sizes the buffer to the whole embedded resource so that Assembly.Load receives the
            // complete image in one array.
            byte[] ba = new byte[MediaDevicesStream.Length];
            MediaDevicesStream.Read(ba, 0, ba.Length);
            // Loads the assembly from the bytes in memory, so no MediaDevices.dll file has to be
            // present beside this assembly.
            return Assembly.Load(ba);
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the shared device list and reports the outcome as text. The returned string is
    /// either "NoError" or starts with "Error: ", and ExamineMTP relies on that by testing the
    /// first six characters.
    /// </summary>
    public static string _ExamineMTP()
    {
        try
        {
            // Created on first use and reused afterwards; later calls only empty it.
            if(Devices==null)
            {
                Devices = new List<DeviceData>();
            }
            // Resets the cursor along with the list, so a scan that was interrupted before
            // FinishMTP starts again from the first device.
            CurrentArrayPosition_Devices = -1;
            Devices.Clear();
            // Enumerates the devices at this moment. Devices attached later appear only after
            // another ExamineMTP.
            var devices = MediaDevice.GetDevices();
            foreach (var device in devices)
            {
                Devices.Add(new DeviceData()
                {
                    FriendlyName = device.FriendlyName.ToString()
                });
            }
            return "NoError";
        }
        catch (Exception ex)
        {
            // The "Error: " prefix is what ExamineMTP tests for. The full text, prefix included,
            // is what reaches the host.
            return "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns 1 when the device list was rebuilt. It returns 0 on failure and writes the message
    /// into ErrorOutput. An empty list still returns 1, and the first NextMTPEntry then returns 0.
    /// </summary>
    public static int ExamineMTP(System.IntPtr ErrorOutput)
    {
        try
        {
            // This must run before _ExamineMTP is called, because that method is the first to
            // touch MediaDevices types. Removing the handler first keeps a single subscription
            // however often the host calls this.
            System.AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(PBEx.CurrentDomain_AssemblyResolve);
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(PBEx.CurrentDomain_AssemblyResolve);
            string Result = _ExamineMTP();
            // Safe to take six characters here because both strings _ExamineMTP can return are at
            // least that long ("NoError" has seven).
            if (Result.Substring(0, 6) == "Error:")
            {
                string ErrorMessage = Result;
                // Example: a 200-character message keeps its first 120 characters. With the
                // terminator that gives 121 UTF-16 code units, or 242 bytes.
                if (ErrorMessage.Length > 120)
                {
                    ErrorMessage = ErrorMessage.Substring(0, 120);
                }
                // Encoding.Unicode is UTF-16 little-endian at two bytes per code unit, and the
                // appended "\0" lets the host read the buffer as a null-terminated wide string.
                System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
                // Marshal.Copy writes to the raw pointer with no length check. ErrorOutput must
                // therefore point to at least 242 writable bytes, the most the 120-character cap
                // can produce.
                System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
                return 0;
            }
            return 1;
        }
        catch (Exception ex)
        {
            // Handles exceptions thrown by this method itself, such as during handler
            // registration. The message is written without the "Error: " prefix that _ExamineMTP
            // adds.
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Host loop: call ExamineMTP, then call this until it returns 0, reading MTPEntryName after
    /// each 1, then call FinishMTP. A return of 0 means either the end of the list or an error, and
    /// only an error writes to ErrorOutput.
    /// </summary>
    public static int NextMTPEntry(System.IntPtr ErrorOutput)
    {
        try
        {
            // Example with two devices: successive calls move the cursor to 0 and 1 and return 1,
            // and the third call moves it to 2 and returns 0. Further calls keep incrementing and
            // keep returning 0.
            CurrentArrayPosition_Devices = CurrentArrayPosition_Devices + 1;
            if (CurrentArrayPosition_Devices >= Devices.Count)
            {
                return 0;
            }
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Empties the list and rewinds the cursor. The list object itself is kept for the next
    /// ExamineMTP.
    /// </summary>
    public static int FinishMTP(System.IntPtr ErrorOutput)
    {
        try
        {
            CurrentArrayPosition_Devices = -1;
            Devices.Clear();
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Reads the entry under the cursor. Calling it before the first NextMTPEntry (cursor -1) or
    /// after the end makes the List indexer throw ArgumentOutOfRangeException, which is reported as
    /// an error.
    /// </summary>
    public static int MTPEntryName(System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            // The friendly name is not truncated, so Output must hold two bytes per character plus
            // two for the terminator.
            System.Byte[] MTPEName_Output = System.Text.Encoding.Unicode.GetBytes(Devices[CurrentArrayPosition_Devices].FriendlyName + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPEName_Output, 0, Output, MTPEName_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Reuses an existing slot object and its Files list, replacing only the device; a device the
    /// slot still holds is disconnected and disposed once the new one is found. If several
    /// devices share a friendly name, the first one enumerated is taken. No match makes First
    /// throw before any device is released, and that comes back as error text.
    /// </summary>
    public static string _OpenMTP(int ID, string DeviceName)
    {
        try
        {
            // A slot is created on first use and kept afterwards. Reopening it keeps its Files
            // list, listing cursor and CurrentDirectory from before.
            if (PBIDObject[ID] == null)
            {
                PBIDObject[ID] = new PBIDObjectData();
            }
            if (PBIDObject[ID].Files == null)
            {
                PBIDObject[ID].Files = new List<Files>();
            }
            var devices = MediaDevice.GetDevices();
            MediaDevice Device = devices.First(d => d.FriendlyName == DeviceName);
            if (PBIDObject[ID].Device != null)
            {
                PBIDObject[ID].Device.Disconnect();
                PBIDObject[ID].Device.Dispose();
            }
            // The new device is stored before Connect runs, so if Connect throws, the slot still
            // holds it and the failure comes back as error text.
            PBIDObject[ID].Device = Device;
            PBIDObject[ID].Device.Connect();
            return "NoError";
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// If ID is -1, the first slot from 1 on that has never been created is taken, and its index is
    /// returned on success; slot 0 is never handed out this way, so its index cannot be read as
    /// failure. Otherwise 1 means success. 0 means failure, with the message in ErrorOutput.
    /// </summary>
    public static int OpenMTP(int ID, [MarshalAs(UnmanagedType.LPWStr)]string DeviceName, System.IntPtr ErrorOutput)
    {
        try
        {
            // The handler is registered the same way as in ExamineMTP, so the host can open a
            // device without listing devices first.
            System.AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(PBEx.CurrentDomain_AssemblyResolve);
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(PBEx.CurrentDomain_AssemblyResolve);
            // Records whether the slot number came from the free-slot search, which decides
            // whether success returns the ID or 1.
            bool NewID = false;
            // If slots 1 to 999 all exist, ID stays -1. The array access in _OpenMTP then throws and
            // is reported as an error.
            if (ID == -1)
            {
                // The search starts at 1, because 0 is the failure value. Slot 0, and slots closed
                // by CloseMTP, which stay non-null, are never handed out by this search. They can
                // only be used by passing their ID explicitly.
                for(int i=1; i<PBIDObject.Length; i++)
                {
                    // Only a never-created slot counts as free. _OpenMTP creates the slot before
                    // it looks for the device, so a failed automatic open still uses up that slot,
                    // and later searches skip it.
                    if(PBIDObject[i] == null)
                    {
                        ID = i;
                        NewID = true;
                        break;
                    }
                }
            }
            string Result = _OpenMTP(ID, DeviceName);
            // _OpenMTP returns either "NoError" or a string starting with "Error: ", both at least
            // six characters long, so this prefix test cannot run past the end.
            if (Result.Substring(0, 6) == "Error:")
            {
                string ErrorMessage = Result;
                if (ErrorMessage.Length > 120)
                {
                    ErrorMessage = ErrorMessage.Substring(0, 120);
                }
                System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
                System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
                return 0;
            }
            if(NewID)
            {
                // Example: with slots 1 and 2 already created, a call with ID -1 opens slot 3 and
                // returns 3. A call with explicit ID 5 returns 1 on success.
                return ID;
            }
            return 1;
        }
        catch (Exception ex)
        {
            // Handles failures in this method itself, including the handler registration. The
            // message is written without the "Error: " prefix.
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Disconnects the device and then disposes it, and empties the listing. The slot object and
    /// its CurrentDirectory stay, so the slot can be reopened by passing its ID. A second close, or
    /// a close on a slot that was never opened, throws NullReferenceException and returns 0 with
    /// the message.
    /// </summary>
    public static int CloseMTP(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            PBIDObject[ID].Device.Disconnect();
            PBIDObject[ID].Device.Dispose();
            PBIDObject[ID].Device = null;
            PBIDObject[ID].Files.Clear();
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Returns 1 only when the slot exists and holds a device. An ID outside the array throws, and
    /// that also returns 0 but writes a message, so ErrorOutput is what tells the two cases apart.
    /// </summary>
    public static int IsMTP(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            if (PBIDObject[ID] == null)
            {
                return 0;
            }
            if (PBIDObject[ID].Device == null)
            {
                return 0;
            }
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Lists CurrentDirectory of the slot's device into Files, all directories first and then all
    /// files, and rewinds the cursor. Each of the two enumerations runs twice: once to count for
    /// Files_Count and once to build the entries.
    /// </summary>
    public static int ExamineMTPDirectory(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            // Rewinds and clears first. If the device enumeration then throws, the slot is left
            // with an empty list instead of stale entries.
            PBIDObject[ID].CurrentArrayPosition_Files = -1;
            PBIDObject[ID].Files.Clear();
            PBIDObject[ID].Files_Count = 0;
            PBIDObject[ID].Files_Count = PBIDObject[ID].Files_Count + PBIDObject[ID].Device.EnumerateDirectories(PBIDObject[ID].CurrentDirectory).Count();
            PBIDObject[ID].Files_Count = PBIDObject[ID].Files_Count + PBIDObject[ID].Device.EnumerateFiles(PBIDObject[ID].CurrentDirectory).Count();
            var Directories = PBIDObject[ID].Device.EnumerateDirectories(PBIDObject[ID].CurrentDirectory);
            var FilesDevice = PBIDObject[ID].Device.EnumerateFiles(PBIDObject[ID].CurrentDirectory);
            // Directories are added before files, so entry order groups every directory ahead of
            // every file, each group in the order the device returned it.
            foreach (var tmp_Directory in Directories)
            {
                PBIDObject[ID].Files.Add(new Files()
                {
                    Name = tmp_Directory,
                    IsDirectory = true,
                });
            }
            foreach (var tmp_File in FilesDevice)
            {
                PBIDObject[ID].Files.Add(new Files()
                {
                    Name = tmp_File,
                    IsDirectory = false,
                });
            }
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Clears the listing and rewinds the cursor. The device connection and CurrentDirectory are
    /// kept for a later ExamineMTPDirectory.
    /// </summary>
    public static int FinishMTPDirectory(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            PBIDObject[ID].CurrentArrayPosition_Files = -1;
            PBIDObject[ID].Files.Clear();
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Works like NextMTPEntry, but for the slot's directory listing. On an opened slot that has
    /// not been examined, Files is empty, so the first call returns 0. On a slot never opened,
    /// Files is null and the call reports an error.
    /// </summary>
    public static int NextMTPDirectoryEntry(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            PBIDObject[ID].CurrentArrayPosition_Files = PBIDObject[ID].CurrentArrayPosition_Files + 1;
            if (PBIDObject[ID].CurrentArrayPosition_Files >= PBIDObject[ID].Files.Count)
            {
                return 0;
            }
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int MTPDirectoryEntryName(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            // The backslashes in the device path are turned into the platform separator, and then
            // GetFileName keeps the last segment. For example, "\Music\song.mp3" gives "song.mp3".
            // On Windows the separator is already a backslash, so the Replace leaves the path
            // unchanged there.
            System.Byte[] MTPDEName_Output = System.Text.Encoding.Unicode.GetBytes(Path.GetFileName(PBIDObject[ID].Files[PBIDObject[ID].CurrentArrayPosition_Files].Name.Replace('\\', Path.DirectorySeparatorChar)) + "\0");
            // The name is not truncated, so Output must be sized for the longest entry name at two
            // bytes per character plus the terminator.
            System.Runtime.InteropServices.Marshal.Copy(MTPDEName_Output, 0, Output, MTPDEName_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Stores the path as given, without asking the device about it. A path that cannot be
    /// enumerated fails only at the next ExamineMTPDirectory. The current listing is not cleared or
    /// refreshed here.
    /// </summary>
    public static int SetMTPDirectory(int ID, [MarshalAs(UnmanagedType.LPWStr)]string DirectoryPath, System.IntPtr ErrorOutput)
    {
        try
        {
            // An empty string from the host means the root, so the slot never holds an empty
            // CurrentDirectory through this call.
            if (DirectoryPath == "")
            {
                DirectoryPath = @"\";
            }
            PBIDObject[ID].CurrentDirectory = DirectoryPath;
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int GetMTPDirectory(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            // Returns the stored path as last set, or the root "\" for a new slot. It is not
            // truncated, so Output must hold the whole path.
            System.Byte[] MTPCurrentDirectory_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].CurrentDirectory + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPCurrentDirectory_Output, 0, Output, MTPCurrentDirectory_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    /// <summary>
    /// Returns 2 for a directory entry and 1 for a file. A return of 0 means an error, such as no
    /// current entry, with the message in ErrorOutput.
    /// </summary>
    public static int MTPDirectoryEntryType(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            if (PBIDObject[ID].Files[PBIDObject[ID].CurrentArrayPosition_Files].IsDirectory)
            {
                return 2;
            }
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static ulong MTPDirectoryEntrySize(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            // Asks the device again on every call, using the entry's full path, because the
            // listing does not store sizes. A failure returns 0, the same as an empty file, so
            // only ErrorOutput separates them.
            return PBIDObject[ID].Device.GetFileInfo(PBIDObject[ID].Files[PBIDObject[ID].CurrentArrayPosition_Files].Name).Length;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int MTPDirectoryEntryDate(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            // The reference is midnight at the start of 1970 in local time, not UTC. The result is
            // therefore seconds since that local moment, which differs from a UTC epoch count by
            // the local offset.
            DateTime referencedate = new DateTime(1970, 01, 01, 0, 0, 0, 0, DateTimeKind.Local);
            MediaFileInfo mediafileinfo = PBIDObject[ID].Device.GetFileInfo(PBIDObject[ID].Files[PBIDObject[ID].CurrentArrayPosition_Files].Name);
            // The value comes from CreationTime, fetched fresh from the device for the current
            // entry, not from LastWriteTime.
            DateTime targetdate = (DateTime)mediafileinfo.CreationTime;

            TimeSpan difference = targetdate.Subtract(referencedate);

            // Convert.ToInt32 rounds TotalSeconds to the nearest whole second and throws
            // OverflowException beyond about 68 years either side of the reference. That exception
            // is reported as an error returning 0, the same value as a time exactly at the
            // reference. Example: one day after the reference gives 86400.
            return (Convert.ToInt32(difference.TotalSeconds));
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int ReceiveMTPFile(int ID, [MarshalAs(UnmanagedType.LPWStr)]string RemoteFileName, [MarshalAs(UnmanagedType.LPWStr)]string FileName, System.IntPtr ErrorOutput)
    {
        try
        {
            // Copies the device file RemoteFileName to the local path FileName. The argument order
            // is remote then local here, and the reverse in SendMTPFile.
            PBIDObject[ID].Device.DownloadFile(RemoteFileName, FileName);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int SendMTPFile(int ID, [MarshalAs(UnmanagedType.LPWStr)]string FileName, [MarshalAs(UnmanagedType.LPWStr)]string RemoteFileName, System.IntPtr ErrorOutput)
    {
        try
        {
            // Copies the local file FileName to RemoteFileName on the device. The argument order
            // is local then remote, the opposite of ReceiveMTPFile.
            PBIDObject[ID].Device.UploadFile(FileName, RemoteFileName);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int GetMTPDescription(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            // This and the other device-property getters below copy the whole string, without the
            // 120-character cap used for errors. Each Output buffer must fit the full value at two
            // bytes per character plus the terminator.
            System.Byte[] MTPDescription_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].Device.Description + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPDescription_Output, 0, Output, MTPDescription_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int GetMTPDeviceID(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            System.Byte[] MTPDeviceID_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].Device.DeviceId + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPDeviceID_Output, 0, Output, MTPDeviceID_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static DeviceType GetMTPDeviceType(int ID, System.IntPtr ErrorOutput)
    {
        try
        {
            // On failure this returns DeviceType.Generic, which is also a valid device type. A
            // host that needs to tell them apart can check ErrorOutput, which is written only on
            // failure.
            return PBIDObject[ID].Device.DeviceType;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return DeviceType.Generic;
        }
    }

    public static int GetMTPFirmwareVersion(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            System.Byte[] MTPFirmwareVersion_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].Device.FirmwareVersion + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPFirmwareVersion_Output, 0, Output, MTPFirmwareVersion_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int GetMTPFriendlyName(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            // Reads the name from the connected device object. It can differ from the MTPEntryName
            // value only if the device reports a different name after connecting.
            System.Byte[] MTPFriendlyName_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].Device.FriendlyName + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPFriendlyName_Output, 0, Output, MTPFriendlyName_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int GetMTPManufacturer(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            System.Byte[] MTPManufacturer_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].Device.Manufacturer + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPManufacturer_Output, 0, Output, MTPManufacturer_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int GetMTPModel(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            System.Byte[] MTPModel_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].Device.Model + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPModel_Output, 0, Output, MTPModel_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int GetMTPPnPDeviceID(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            System.Byte[] MTPPnPDeviceID_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].Device.PnPDeviceID + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPPnPDeviceID_Output, 0, Output, MTPPnPDeviceID_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int GetMTPSerialNumber(int ID, System.IntPtr Output, System.IntPtr ErrorOutput)
    {
        try
        {
            System.Byte[] MTPSerialNumber_Output = System.Text.Encoding.Unicode.GetBytes(PBIDObject[ID].Device.SerialNumber + "\0");
            System.Runtime.InteropServices.Marshal.Copy(MTPSerialNumber_Output, 0, Output, MTPSerialNumber_Output.Length);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int CreateMTPDirectory(int ID, [MarshalAs(UnmanagedType.LPWStr)]string DirectoryPath, System.IntPtr ErrorOutput)
    {
        try
        {
            // Creates DirectoryPath on the device as given. It does not change CurrentDirectory
            // and does not refresh the slot's current listing.
            PBIDObject[ID].Device.CreateDirectory(DirectoryPath);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int DeleteMTPDirectory(int ID, [MarshalAs(UnmanagedType.LPWStr)]string Path, System.IntPtr ErrorOutput)
    {
        try
        {
            // The true argument asks for recursive deletion, so a directory with contents is
            // removed together with them. Here the parameter named Path hides System.IO.Path, so
            // the name refers to the string.
            PBIDObject[ID].Device.DeleteDirectory(Path, true);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }

    public static int DeleteMTPFile(int ID, [MarshalAs(UnmanagedType.LPWStr)]string Path, System.IntPtr ErrorOutput)
    {
        try
        {
            // Deletes the device file at Path, with the parameter again hiding System.IO.Path. The
            // slot's current listing is not updated, so an entry for the deleted file stays until
            // the next ExamineMTPDirectory.
            PBIDObject[ID].Device.DeleteFile(Path);
            return 1;
        }
        catch (Exception ex)
        {
            string ErrorMessage = ex.Message;
            if (ErrorMessage.Length > 120)
            {
                ErrorMessage = ErrorMessage.Substring(0, 120);
            }
            System.Byte[] ErrorMessage_Output = System.Text.Encoding.Unicode.GetBytes(ErrorMessage + "\0");
            System.Runtime.InteropServices.Marshal.Copy(ErrorMessage_Output, 0, ErrorOutput, ErrorMessage_Output.Length);
            return 0;
        }
    }
}
