// Example host: plays the part of the program that loads PBEx.dll and calls its functions by name.
// It reads one call a line from standard input, the function's name and then its arguments,
// separated by tabs, and prints the function's name, its return value, and the text read back
// from Output and ErrorOutput where the function has them.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

Type PBEx = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PBEx.dll")).GetType("PBEx");
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] fields = line.Split('\t');
    MethodInfo function = PBEx.GetMethod(fields[0]);
    if (function == null)
    {
        Console.WriteLine(fields[0] + ": no such function in PBEx");
        continue;
    }
    ParameterInfo[] parameters = function.GetParameters();
    object[] values = new object[parameters.Length];
    int next = 1;
    for (int i = 0; i < parameters.Length; i++)
    {
        if (parameters[i].ParameterType == typeof(IntPtr))
        {
            values[i] = Marshal.AllocHGlobal(4096);
            Marshal.Copy(new byte[4096], 0, (IntPtr)values[i], 4096);
        }
        else if (parameters[i].ParameterType == typeof(int))
        {
            values[i] = int.Parse(fields[next++]);
        }
        else
        {
            values[i] = fields[next++];
        }
    }
    string printed = fields[0] + "\t" + function.Invoke(null, values);
    for (int i = 0; i < parameters.Length; i++)
    {
        if (parameters[i].ParameterType == typeof(IntPtr))
        {
            printed = printed + "\t" + parameters[i].Name + "=" + Marshal.PtrToStringUni((IntPtr)values[i]);
            Marshal.FreeHGlobal((IntPtr)values[i]);
        }
    }
    Console.WriteLine(printed);
}
