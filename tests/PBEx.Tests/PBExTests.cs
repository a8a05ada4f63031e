/*
 * Runs PBEx's exported functions against a throwaway device root and checks their return values
 * and text buffers. Host.Call plays the host: it loads PBEx.dll once, gives each IntPtr parameter
 * a zeroed 4096-byte buffer, passes the remaining arguments in order and reads back Output and
 * ErrorOutput. Each test builds its own MEDIADEVICES_ROOT in the constructor and removes it in
 * Dispose. Most tests first open a slot on Phone through Open, then call functions on that id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// Calls PBEx's functions as a host does: PBEx.dll loaded as a file from the output folder, each
/// function found by name, each IntPtr parameter a zeroed unmanaged buffer read back as UTF-16.
/// </summary>
static class Host
{
    /// <summary>
    /// Loaded once for the whole run, so every test calls into the same PBEx type and its static
    /// state.
    /// </summary>
    static readonly Type PBEx = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PBEx.dll")).GetType("PBEx");

    /// <summary>
    /// Non-IntPtr parameters take args in order, so callers list only the plain arguments. Output
    /// or Error is null when the function has no parameter of that name.
    /// </summary>
    public static (long Result, string Output, string Error) Call(string name, params object[] args)
    {
        MethodInfo function = PBEx.GetMethod(name);
        ParameterInfo[] parameters = function.GetParameters();
        object[] values = new object[parameters.Length];
        Dictionary<string, IntPtr> buffers = new Dictionary<string, IntPtr>();
        int next = 0;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].ParameterType == typeof(IntPtr))
            {
                buffers[parameters[i].Name] = Marshal.AllocHGlobal(4096);
                // AllocHGlobal leaves memory uninitialised; zeroing it makes an untouched buffer
                // read back as an empty string, not leftover bytes.
                Marshal.Copy(new byte[4096], 0, buffers[parameters[i].Name], 4096);
                values[i] = buffers[parameters[i].Name];
            }
            else
            {
                values[i] = args[next++];
            }
        }
        try
        {
            // Convert.ToInt64 makes every result a long, whatever integer type the function
            // returns, so tests can compare it with tuples such as (1L, ...).
            long result = Convert.ToInt64(function.Invoke(null, values));
            return (result, Read(buffers, "Output"), Read(buffers, "ErrorOutput"));
        }
        finally
        {
            // The finally block frees the buffers even when Invoke throws, so a failing call leaks
            // no unmanaged memory.
            foreach (IntPtr buffer in buffers.Values)
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    static string Read(Dictionary<string, IntPtr> buffers, string name)
    {
        // PtrToStringUni reads UTF-16 up to the first zero character.
        return buffers.ContainsKey(name) ? Marshal.PtrToStringUni(buffers[name]) : null;
    }
}

/// <summary>
/// One class, so the tests, which share PBEx's static state, never run in parallel. Each test gets
/// a new MEDIADEVICES_ROOT holding the devices Cam (no properties) and Phone.
/// </summary>
public class PBExTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps each test's device root apart from every other's.
    /// </summary>
    readonly string Root = Path.Combine(Path.GetTempPath(), "pbex-" + Guid.NewGuid());
    readonly string Phone;

    public PBExTests()
    {
        Phone = Path.Combine(Root, "Phone");
        Directory.CreateDirectory(Path.Combine(Root, "Cam"));
        Directory.CreateDirectory(Path.Combine(Phone, "DCIM", "Camera"));
        File.WriteAllText(Path.Combine(Phone, "DCIM", "a.txt"), "hello");
        File.WriteAllLines(Path.Combine(Root, "Phone.properties"), new[] { "Description=Test phone", "DeviceId=id-1",
            "DeviceType=Phone", "FirmwareVersion=1.2", "Manufacturer=Maker", "Model=M1", "PnPDeviceID=pnp-1", "SerialNumber=SN9" });
        // GetDevices reads this variable on each call, so setting it here points PBEx at this
        // test's root.
        Environment.SetEnvironmentVariable("MEDIADEVICES_ROOT", Root);
    }

    public void Dispose()
    {
        // The recursive delete also removes files a test writes under Root, such as up.txt and
        // down.txt.
        Directory.Delete(Root, true);
    }

    static int Open()
    {
        // With -1 as the id, the test expects OpenMTP to return the new id, at least 1; with an
        // explicit id it returns 1 for success.
        int id = (int)Host.Call("OpenMTP", -1, "Phone").Result;
        Assert.True(id >= 1);
        return id;
    }

    [Fact]
    public void FindDevices()
    {
        Assert.Equal(1, Host.Call("ExamineMTP").Result);
        List<string> names = new List<string>();
        while (Host.Call("NextMTPEntry").Result == 1)
        {
            names.Add(Host.Call("MTPEntryName").Output);
        }
        // Devices come back in ordinal folder order, so Cam precedes Phone.
        Assert.Equal(new[] { "Cam", "Phone" }, names);
        Assert.Equal(1, Host.Call("FinishMTP").Result);
        Assert.Equal(0, Host.Call("NextMTPEntry").Result);
    }

    [Fact]
    public void OpenCheckAndCloseASlot()
    {
        int id = Open();
        Assert.Equal(1, Host.Call("IsMTP", id).Result);
        Assert.Equal(1, Host.Call("CloseMTP", id).Result);
        Assert.Equal(0, Host.Call("IsMTP", id).Result);
        Assert.Equal(1, Host.Call("OpenMTP", 0, "Cam").Result);
        Assert.Equal(1, Host.Call("IsMTP", 0).Result);
    }

    [Fact]
    public void ReadProperties()
    {
        int id = Open();
        Assert.Equal((1L, "Test phone", ""), Host.Call("GetMTPDescription", id));
        Assert.Equal((1L, "id-1", ""), Host.Call("GetMTPDeviceID", id));
        // DeviceType=Phone parses to the enum's fourth member, so the result is 3; the function
        // has no Output parameter, so Output reads back null.
        Assert.Equal((3L, null, ""), Host.Call("GetMTPDeviceType", id));
        Assert.Equal((1L, "1.2", ""), Host.Call("GetMTPFirmwareVersion", id));
        Assert.Equal((1L, "Phone", ""), Host.Call("GetMTPFriendlyName", id));
        Assert.Equal((1L, "Maker", ""), Host.Call("GetMTPManufacturer", id));
        Assert.Equal((1L, "M1", ""), Host.Call("GetMTPModel", id));
        Assert.Equal((1L, "pnp-1", ""), Host.Call("GetMTPPnPDeviceID", id));
        Assert.Equal((1L, "SN9", ""), Host.Call("GetMTPSerialNumber", id));
    }

    [Fact]
    public void ChooseAndListAFolder()
    {
        int id = Open();
        // An empty path is expected to select the device root, which GetMTPDirectory then reports
        // as a single backslash.
        Assert.Equal(1, Host.Call("SetMTPDirectory", id, "").Result);
        Assert.Equal((1L, @"\", ""), Host.Call("GetMTPDirectory", id));
        Host.Call("SetMTPDirectory", id, @"\DCIM");
        Assert.Equal(1, Host.Call("ExamineMTPDirectory", id).Result);
        List<(string, long)> entries = new List<(string, long)>();
        while (Host.Call("NextMTPDirectoryEntry", id).Result == 1)
        {
            entries.Add((Host.Call("MTPDirectoryEntryName", id).Output, Host.Call("MTPDirectoryEntryType", id).Result));
        }
        // Ordinal ordering puts "Camera" ('C' is 67) before "a.txt" ('a' is 97); type 2 marks a
        // folder and 1 a file.
        Assert.Equal(new[] { ("Camera", 2L), ("a.txt", 1L) }, entries);
        Assert.Equal(1, Host.Call("FinishMTPDirectory", id).Result);
        Assert.Equal(0, Host.Call("NextMTPDirectoryEntry", id).Result);
    }

    [Fact]
    public void ReadAnEntrysSizeAndDate()
    {
        int id = Open();
        File.SetCreationTime(Path.Combine(Phone, "DCIM", "a.txt"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Local));
        Host.Call("SetMTPDirectory", id, @"\DCIM");
        Host.Call("ExamineMTPDirectory", id);
        Host.Call("NextMTPDirectoryEntry", id);
        // The second step lands on a.txt, the entry after Camera, whose five-byte content "hello"
        // gives a size of 5.
        Host.Call("NextMTPDirectoryEntry", id);
        Assert.Equal(5, Host.Call("MTPDirectoryEntrySize", id).Result);
        Assert.Equal(1577836800, Host.Call("MTPDirectoryEntryDate", id).Result);
    }

    [Fact]
    public void CopyFilesBothWays()
    {
        int id = Open();
        string local = Path.Combine(Root, "up.txt");
        File.WriteAllText(local, "sent");
        Assert.Equal(1, Host.Call("SendMTPFile", id, local, @"\DCIM\up.txt").Result);
        Assert.Equal("sent", File.ReadAllText(Path.Combine(Phone, "DCIM", "up.txt")));
        Assert.Equal(1, Host.Call("ReceiveMTPFile", id, @"\DCIM\a.txt", Path.Combine(Root, "down.txt")).Result);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(Root, "down.txt")));
    }

    [Fact]
    public void MakeAndRemove()
    {
        int id = Open();
        Assert.Equal(1, Host.Call("CreateMTPDirectory", id, @"\New").Result);
        Assert.True(Directory.Exists(Path.Combine(Phone, "New")));
        // DCIM still holds Camera and a.txt, so this success shows the delete is recursive.
        Assert.Equal(1, Host.Call("DeleteMTPDirectory", id, @"\DCIM").Result);
        Assert.False(Directory.Exists(Path.Combine(Phone, "DCIM")));
        File.WriteAllText(Path.Combine(Phone, "New", "b.txt"), "b");
        Assert.Equal(1, Host.Call("DeleteMTPFile", id, @"\New\b.txt").Result);
        Assert.False(File.Exists(Path.Combine(Phone, "New", "b.txt")));
    }

    [Fact]
    public void ErrorTextIsCutTo120Characters()
    {
        int id = Open();
        // The 200-character folder does not exist, so examining it fails with an error longer than
        // 120 characters, which the test expects cut to exactly 120.
        Host.Call("SetMTPDirectory", id, @"\" + new string('x', 200));
        (long result, string output, string error) = Host.Call("ExamineMTPDirectory", id);
        Assert.Equal(0, result);
        Assert.Equal(120, error.Length);
        Assert.StartsWith("Could not find a part of the path", error);
    }

    [Fact]
    public void ReadingPastTheEndOrAClosedSlotFails()
    {
        Host.Call("ExamineMTP");
        while (Host.Call("NextMTPEntry").Result == 1)
        {
        }
        // Once NextMTPEntry has run past the last device, reading a name returns 0.
        Assert.Equal(0, Host.Call("MTPEntryName").Result);
        int id = Open();
        Host.Call("CloseMTP", id);
        // A slot that is already closed cannot be closed again or read from.
        Assert.Equal(0, Host.Call("CloseMTP", id).Result);
        Assert.Equal(0, Host.Call("GetMTPModel", id).Result);
    }

    [Fact]
    public void ADeviceNameThatNoDeviceHasFails()
    {
        // OpenMTP's error text carries an "Error: " prefix, as the next test also shows.
        Assert.Equal((0L, null, "Error: Sequence contains no matching element"), Host.Call("OpenMTP", -1, "Nothing"));
    }

    [Fact]
    public void AnIDOutside0To999Fails()
    {
        Assert.Equal((0L, null, "Error: Index was outside the bounds of the array."), Host.Call("OpenMTP", 1000, "Phone"));
        // IsMTP reports the same out-of-range failure without that prefix.
        Assert.Equal((0L, null, "Index was outside the bounds of the array."), Host.Call("IsMTP", -2));
    }

    [Fact]
    public void APathThatIsNotThereFails()
    {
        int id = Open();
        Assert.Equal(0, Host.Call("DeleteMTPFile", id, @"\DCIM\none.txt").Result);
        // The copy fails before it writes anything, so no empty destination file is left behind.
        Assert.Equal(0, Host.Call("ReceiveMTPFile", id, @"\none.txt", Path.Combine(Root, "none.txt")).Result);
        Assert.False(File.Exists(Path.Combine(Root, "none.txt")));
    }
}
