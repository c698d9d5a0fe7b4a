// Stand-in for the shell-link library that TaskbarShortcuts uses, which is not served here. It
// reads and writes Windows .lnk files (MS-SHLLINK) with only the members that the project calls.
using System;
using System.IO;
using System.Text;

namespace ShellLink
{
    public class Shortcut
    {
        private const int HeaderSize = 0x4C;
        private const uint HasLinkTargetIdList = 0x1;
        private const uint HasLinkInfo = 0x2;
        private const uint HasName = 0x4;
        private const uint HasRelativePath = 0x8;
        private const uint IsUnicode = 0x80;
        private static readonly Guid LinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        private string? target;

        public StringData StringData { get; } = new StringData();

        public static Shortcut CreateShortcut(string target)
        {
            return new Shortcut { target = target };
        }

        /// <summary>
        /// Reads the header, skips the target id list and the link info, and reads the string
        /// data up to the relative path.
        /// </summary>
        public static Shortcut ReadFromFile(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (reader.ReadUInt32() != HeaderSize || new Guid(reader.ReadBytes(16)) != LinkClsid)
            {
                throw new InvalidDataException($"{path} is not a shell link");
            }

            var flags = reader.ReadUInt32();
            reader.BaseStream.Position = HeaderSize;
            if ((flags & HasLinkTargetIdList) != 0)
            {
                var idListSize = reader.ReadUInt16();
                reader.BaseStream.Position += idListSize;
            }

            if ((flags & HasLinkInfo) != 0)
            {
                var linkInfoSize = reader.ReadUInt32();
                reader.BaseStream.Position += linkInfoSize - 4;
            }

            var shortcut = new Shortcut();
            if ((flags & HasName) != 0)
            {
                ReadString(reader, flags);
            }

            if ((flags & HasRelativePath) != 0)
            {
                shortcut.StringData.RelativePath = ReadString(reader, flags);
            }

            return shortcut;
        }

        /// <summary>
        /// Writes a link whose link info holds the target as local base path and whose relative
        /// path leads from the file's folder to the target.
        /// </summary>
        public void WriteToFile(string path)
        {
            var relativePath = Path.GetRelativePath(Path.GetDirectoryName(Path.GetFullPath(path))!, target!);
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write(HeaderSize);
            writer.Write(LinkClsid.ToByteArray());
            writer.Write(HasLinkInfo | HasRelativePath | IsUnicode);
            writer.Write(new byte[HeaderSize - 24 - 16]);
            writer.Write(1); // ShowCommand: SW_SHOWNORMAL
            writer.Write(new byte[12]);

            // LinkInfo: a 0x1C-byte header, a VolumeID with an empty label, the local base path
            // and an empty common path suffix, both null-terminated.
            var basePath = Encoding.Default.GetBytes(target! + "\0");
            const int volumeIdSize = 17;
            const int basePathOffset = 0x1C + volumeIdSize;
            writer.Write(basePathOffset + basePath.Length + 1);
            writer.Write(0x1C);
            writer.Write(1); // VolumeIDAndLocalBasePath
            writer.Write(0x1C);
            writer.Write(basePathOffset);
            writer.Write(0);
            writer.Write(basePathOffset + basePath.Length);
            writer.Write(volumeIdSize);
            writer.Write(3); // DRIVE_FIXED
            writer.Write(0);
            writer.Write(0x10);
            writer.Write((byte) 0);
            writer.Write(basePath);
            writer.Write((byte) 0);

            writer.Write((ushort) relativePath.Length);
            writer.Write(Encoding.Unicode.GetBytes(relativePath));
            writer.Write(0);
        }

        private static string ReadString(BinaryReader reader, uint flags)
        {
            var length = reader.ReadUInt16();
            return (flags & IsUnicode) != 0
                ? Encoding.Unicode.GetString(reader.ReadBytes(length * 2))
                : Encoding.Default.GetString(reader.ReadBytes(length));
        }
    }

    public class StringData
    {
        public string? RelativePath { get; set; }
    }
}
