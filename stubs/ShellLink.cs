// Stand-in for the Windows shell's shortcut (IShellLink) wrapper that InstallerActions uses.
// No COM here: Save writes the shell-link (.lnk) file itself, as laid out in the open
// specification [MS-SHLLINK], with only the members the custom actions call.
using System;
using System.IO;
using System.Text;

namespace InterceptorInstallActions
{
    public class ShellLink : IDisposable
    {
        public enum LinkDisplayMode
        {
            edmNormal = 1
        }

        const int HasLinkInfo = 0x2, HasName = 0x4, HasWorkingDir = 0x10, HasArguments = 0x20, IsUnicode = 0x80;
        static readonly Guid LinkCLSID = new Guid("00021401-0000-0000-C000-000000000046");

        public string Target { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string WorkingDirectory { get; set; }
        public LinkDisplayMode DisplayMode { get; set; } = LinkDisplayMode.edmNormal;

        public void Save(string path)
        {
            int flags = 0;
            if (!string.IsNullOrEmpty(Target)) { flags |= HasLinkInfo; }
            if (!string.IsNullOrEmpty(Description)) { flags |= HasName | IsUnicode; }
            if (!string.IsNullOrEmpty(WorkingDirectory)) { flags |= HasWorkingDir | IsUnicode; }
            if (!string.IsNullOrEmpty(Arguments)) { flags |= HasArguments | IsUnicode; }

            // The header carries no file times, size or attributes, and no item ID list or icon is
            // written; a link saved through IShellLink records the target's item ID list and
            // attributes.
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // ShellLinkHeader, 76 bytes
                w.Write(0x4C);
                w.Write(LinkCLSID.ToByteArray());
                w.Write(flags);
                w.Write(0);                 // FileAttributes
                w.Write(new byte[24]);      // CreationTime, AccessTime, WriteTime
                w.Write(0);                 // FileSize
                w.Write(0);                 // IconIndex
                w.Write((int)DisplayMode);  // ShowCommand
                w.Write((short)0);          // HotKey
                w.Write(new byte[10]);      // Reserved1, Reserved2, Reserved3

                if ((flags & HasLinkInfo) != 0)
                {
                    byte[] basePath = Encoding.Default.GetBytes(Target + "\0");
                    const int headerSize = 0x1C, volumeIdSize = 0x11;
                    w.Write(headerSize + volumeIdSize + basePath.Length + 1); // LinkInfoSize
                    w.Write(headerSize);
                    w.Write(0x1);                                    // VolumeIDAndLocalBasePath
                    w.Write(headerSize);                             // VolumeIDOffset
                    w.Write(headerSize + volumeIdSize);              // LocalBasePathOffset
                    w.Write(0);                                      // CommonNetworkRelativeLinkOffset
                    w.Write(headerSize + volumeIdSize + basePath.Length); // CommonPathSuffixOffset
                    // VolumeID: fixed drive, empty label
                    w.Write(volumeIdSize);
                    w.Write(3);        // DRIVE_FIXED
                    w.Write(0);        // DriveSerialNumber
                    w.Write(0x10);     // VolumeLabelOffset
                    w.Write((byte)0);  // empty label
                    w.Write(basePath);
                    w.Write((byte)0);  // empty CommonPathSuffix
                }

                if ((flags & HasName) != 0) { WriteString(w, Description); }
                if ((flags & HasWorkingDir) != 0) { WriteString(w, WorkingDirectory); }
                if ((flags & HasArguments) != 0) { WriteString(w, Arguments); }
                w.Write(0); // TerminalBlock
            }
        }

        static void WriteString(BinaryWriter w, string s)
        {
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>
        /// Nothing is released here; the COM-based wrapper frees its shell-link object on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
