/*
 * Computes each table offset of the resource section from the resource count first, so directory
 * entries can point at tables written after them, then writes the section in memory and wraps it
 * in DOS, PE and optional headers with one section stored at file offset 0x200 and mapped at RVA
 * 0x1000.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Deployment.Tests
{
    // Writes a minimal Windows executable (PE32) whose .rsrc section holds named resources of type #10 (RCDATA).
    public static class ExeWriter
    {
        public static void Write(string path, params Tuple<string, byte[]>[] resources)
        {
            // Each directory is a 16-byte header plus 8 bytes per entry, and each data entry takes
            // 16 bytes; with one resource the type directory starts at 24, language directories at
            // 48, data entries at 72 and name strings at 88.
            int count = resources.Length, typeDirectory = 24, languageDirectories = typeDirectory + 16 + 8 * count;
            int dataEntries = languageDirectories + 24 * count, strings = dataEntries + 16 * count;
            var section = new BinaryWriter(new MemoryStream());
            Action<int, int> directory = (named, ids) => { section.Write(new byte[12]); section.Write((ushort)named); section.Write((ushort)ids); };
            directory(0, 1);
            section.Write(10u);
            // The high bit marks an offset to a subdirectory or, in a name entry, an offset to a
            // length-prefixed UTF-16 name.
            section.Write(0x80000000u | (uint)typeDirectory);
            directory(count, 0);
            int nameOffset = strings;
            for (int i = 0; i < count; i++)
            {
                section.Write(0x80000000u | (uint)nameOffset);
                section.Write(0x80000000u | (uint)(languageDirectories + 24 * i));
                nameOffset += 2 + 2 * resources[i].Item1.Length;
            }
            for (int i = 0; i < count; i++)
            {
                directory(0, 1);
                section.Write(1033u);
                section.Write((uint)(dataEntries + 16 * i));
            }
            // Data starts on a 4-byte boundary after the names: one resource named "A" has its
            // name at 88, taking 4 bytes, so the data starts at 92, already aligned.
            int dataOffset = (nameOffset + 3) & ~3;
            for (int i = 0; i < count; i++)
            {
                // Data entries hold RVAs, so the section's virtual address 0x1000 is added to the
                // offset within the section.
                section.Write((uint)(0x1000 + dataOffset));
                section.Write((uint)resources[i].Item2.Length);
                section.Write(new byte[8]);
                dataOffset += (resources[i].Item2.Length + 3) & ~3;
            }
            foreach (var resource in resources)
            {
                section.Write((ushort)resource.Item1.Length);
                section.Write(Encoding.Unicode.GetBytes(resource.Item1));
            }
            while (section.BaseStream.Length % 4 != 0)
                section.Write((byte)0);
            foreach (var resource in resources)
                section.Write(resource.Item2.Concat(new byte[(4 - resource.Item2.Length % 4) % 4]).ToArray());
            byte[] rsrc = ((MemoryStream)section.BaseStream).ToArray();

            var exe = new BinaryWriter(File.Create(path));
            exe.Write(Encoding.ASCII.GetBytes("MZ"));
            exe.Write(new byte[58]);
            // e_lfanew at 0x3C points to the PE signature written right after this 64-byte DOS
            // header.
            exe.Write(64);
            exe.Write(Encoding.ASCII.GetBytes("PE\0\0"));
            exe.Write((ushort)0x14C);
            exe.Write((ushort)1);
            exe.Write(new byte[12]);
            exe.Write((ushort)224);
            exe.Write((ushort)0x102);
            var optional = new byte[224];
            BitConverter.GetBytes((ushort)0x10B).CopyTo(optional, 0);
            // Offset 112 is the resource entry of the data directory, which starts at 96 in a PE32
            // optional header.
            BitConverter.GetBytes(16).CopyTo(optional, 92);
            BitConverter.GetBytes(0x1000).CopyTo(optional, 112);
            BitConverter.GetBytes(rsrc.Length).CopyTo(optional, 116);
            exe.Write(optional);
            exe.Write(Encoding.ASCII.GetBytes(".rsrc\0\0\0"));
            exe.Write(rsrc.Length);
            exe.Write(0x1000);
            exe.Write(rsrc.Length);
            exe.Write(0x200);
            exe.Write(new byte[12]);
            exe.Write(0x40000040);
            exe.Write(new byte[0x200 - exe.BaseStream.Position]);
            exe.Write(rsrc);
            exe.Dispose();
        }

        public static Tuple<string, byte[]> Resource(string name, string text) => Tuple.Create(name, Encoding.UTF8.GetBytes(text));
    }
}
