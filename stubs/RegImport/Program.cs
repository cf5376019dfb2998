// Stand-in for the Windows registry tool's IMPORT (reg.exe IMPORT <file>), run by stubs/reg.exe:
// reads a .reg file and writes its keys, string, default and dword values into the registry
// that Mono serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace RegImport
{
    /// <summary>
    /// Only string and dword values are written by this stub, and a section that names no known
    /// hive just prints an error. Hex entries (binary, expandable and multi-string values),
    /// "name"=- value deletions and [-key] key deletions are skipped, whereas reg.exe IMPORT
    /// applies them.
    /// </summary>
    static class Program
    {
        static readonly Dictionary<string, RegistryKey> Hives = new Dictionary<string, RegistryKey>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKEY_LOCAL_MACHINE", Registry.LocalMachine },
            { "HKEY_CURRENT_USER", Registry.CurrentUser },
            { "HKEY_USERS", Registry.Users },
            { "HKEY_CLASSES_ROOT", Registry.ClassesRoot },
        };

        static int Main(string[] args)
        {
            if (args.Length != 2 || !args[0].Equals("IMPORT", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("ERROR: usage: reg IMPORT <file>");
                return 1;
            }
            string[] lines;
            try
            {
                using (var reader = new StreamReader(args[1], Encoding.Default, true))
                {
                    lines = reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
            if (lines[0] != "Windows Registry Editor Version 5.00" && lines[0] != "REGEDIT4")
            {
                Console.Error.WriteLine("ERROR: " + args[1] + " is not a registry file.");
                return 1;
            }

            RegistryKey key = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    Close(key);
                    key = OpenSection(line.Substring(1, line.Length - 2));
                }
                else if (key != null && (line.StartsWith("\"") || line.StartsWith("@=")))
                {
                    int pos = 1;
                    string name = line[0] == '@' ? null : ReadQuoted(line, ref pos);
                    string data = line.Substring(pos + 1);
                    if (data.StartsWith("\""))
                    {
                        pos = 1;
                        key.SetValue(name, ReadQuoted(data, ref pos), RegistryValueKind.String);
                    }
                    else if (data.StartsWith("dword:"))
                    {
                        key.SetValue(name, unchecked((int)Convert.ToUInt32(data.Substring(6), 16)), RegistryValueKind.DWord);
                    }
                }
            }
            Close(key);
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        static RegistryKey OpenSection(string path)
        {
            int sep = path.IndexOf('\\');
            RegistryKey hive;
            if (sep < 0 || !Hives.TryGetValue(path.Substring(0, sep), out hive))
            {
                Console.Error.WriteLine("ERROR: unknown registry root: " + path);
                return null;
            }
            return hive.CreateSubKey(path.Substring(sep + 1));
        }

        // Reads a quoted string from text[pos], just past its opening quote; leaves pos just past its closing quote.
        static string ReadQuoted(string text, ref int pos)
        {
            var sb = new StringBuilder();
            for (; pos < text.Length && text[pos] != '"'; pos++)
            {
                if (text[pos] == '\\' && pos + 1 < text.Length) { pos++; }
                sb.Append(text[pos]);
            }
            pos++;
            return sb.ToString();
        }

        static void Close(RegistryKey key)
        {
            if (key != null)
            {
                key.Flush();
                key.Close();
            }
        }
    }
}
