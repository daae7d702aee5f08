/*
 * Keeps one open .pak archive per PackingCommander and also offers gzip and Brotli buffer and file
 * codecs plus DES and AES CFB buffer ciphers. qb opens the archive, reads its trailing index into
 * a Pack list and stores a GCHandle to that list in the commander. pr appends element data at End,
 * pm compacts the data, pq writes the index after it, and pl closes the file and frees the handle.
 * On disk the layout is element data, then the index (type, count, entries), then the 8-byte
 * offset of that index. The compression level and both ciphers are static and shared by every
 * commander.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ModuleSupport;
using PackingLibrary;

/// <summary>
/// Pack holds a GCHandle to a managed Pack as a raw nint; 0 means no archive, and Get turns that
/// into null.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
struct PackingCommander
{
    public ReadTypeInDll ReadType;
    public bool IsAesUsed;
    public nint Pack;
}

/// <summary>
/// Flags bit 1 marks gzip-compressed data and bit 2 AES-encrypted data, so an element with both
/// stores 3.
/// </summary>
record PackElement(string Name, long Offset, int Length, byte Flags);

/// <summary>
/// List order is the order of index entries and of compaction; End is where element data stops and
/// the index begins.
/// </summary>
class Pack : List<PackElement>
{
    public FileStream File;
    public int IndexType;
    public long End;
    public bool NeedsOptimize;
}

internal static unsafe class Module1
{
    /// <summary>
    /// Used as the zlib level by Gzip and as the Brotli quality by ph; pk changes it for all
    /// callers.
    /// </summary>
    static int compressLevel = 6;
    static readonly DES des = DES.Create();
    static readonly Aes aes = Aes.Create();

    static Module1()
    {
        des.Key = "PkLib#01"u8.ToArray();
        aes.Key = "PackingLibrary-Module1-AesKey-01"u8.ToArray();
        ModuleUninitializer._ModuleUninitializer.AddHandler(delegate { des.Dispose(); aes.Dispose(); });
    }

    public static void* @new(uint size) => NativeMemory.AllocZeroed(size);

    public static void @delete(void* pointer, uint size) => NativeMemory.Free(pointer);

    static bool Try(Func<bool> job)
    {
        try
        {
            return job();
        }
        catch
        {
            return false;
        }
    }

    static Pack Get(PackingCommander* commander) => commander->Pack == 0 ? null : (Pack)GCHandle.FromIntPtr(commander->Pack).Target;

    /// <summary>
    /// Any archive the commander already holds is closed first. ReadType divided by 2 picks the
    /// access: values 0 and 1 read, 2 and 3 read-write, and 4 and 5 write through FileMode.Create,
    /// which truncates. An empty file keeps the indexType argument. Otherwise the last 8 bytes give
    /// the index offset, which becomes End, and the stored index type replaces the argument. On
    /// failure the stream is disposed and Pack stays 0.
    /// </summary>
    public static void qb(PackingCommander* commander, sbyte* fileFolderPath, sbyte* fileNameWithoutExt, int indexType)
    {
        pl(commander);
        FileStream file = null;
        try
        {
            int mode = (int)commander->ReadType / 2;
            file = new FileStream(Path.Combine(new string(fileFolderPath), new string(fileNameWithoutExt) + ".pak"), mode == 2 ? FileMode.Create : FileMode.Open, new[] { FileAccess.Read, FileAccess.ReadWrite, FileAccess.Write }[mode]);
            Pack pack = new Pack { File = file, IndexType = indexType };
            if (file.Length > 0)
            {
                BinaryReader reader = new BinaryReader(file);
                file.Position = file.Length - 8;
                pack.End = file.Position = reader.ReadInt64();
                pack.IndexType = reader.ReadInt32();
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    // Offsets take 8 bytes when the index type is 1 and 4 otherwise, the same
                    // widths pq writes.
                    pack.Add(new PackElement(reader.ReadString(), pack.IndexType == 1 ? reader.ReadInt64() : reader.ReadInt32(), reader.ReadInt32(), reader.ReadByte()));
                }
            }
            commander->Pack = GCHandle.ToIntPtr(GCHandle.Alloc(pack));
        }
        catch
        {
            file?.Dispose();
        }
    }

    public static void qc(PackingCommander* commander) => pl(commander);

    public static void qf(void* nameBuffer) => Marshal.FreeHGlobal((nint)nameBuffer);

    public static int py(PackingCommander* commander) => Get(commander)?.Count ?? 0;

    public static int px(PackingCommander* commander) => Get(commander)?.IndexType ?? 0;

    public static void pw(PackingCommander* commander, bool isAesUsed) => commander->IsAesUsed = isAesUsed;

    public static void pv(PackingCommander* commander, ReadTypeInDll readType) => commander->ReadType = readType;

    /// <summary>
    /// Only the in-memory type changes; the file follows when pq or pm writes the index.
    /// </summary>
    public static bool ps(PackingCommander* commander)
    {
        Pack pack = Get(commander);
        if (pack == null || pack.IndexType == 1)
        {
            return false;
        }
        pack.IndexType = 1;
        return true;
    }

    /// <summary>
    /// Data is written at End, over the old index, so pq or pm must follow. Compression comes
    /// before encryption. An existing element with the same file name is replaced, which marks the
    /// pack for compaction. For example, with End at 100 a 40-byte result goes to offset 100 and
    /// End becomes 140.
    /// </summary>
    public static bool pr(PackingCommander* commander, sbyte* targetFilePath, bool isToCompress) => Try(() =>
    {
        Pack pack = Get(commander);
        string path = new string(targetFilePath);
        byte[] data = isToCompress ? Gzip(File.ReadAllBytes(path)) : File.ReadAllBytes(path);
        if (commander->IsAesUsed)
        {
            Cfb(aes, data, true);
        }
        pack.File.Position = pack.End;
        pack.File.Write(data);
        string name = Path.GetFileName(path);
        Remove(pack, name);
        pack.Add(new PackElement(name, pack.End, data.Length, (byte)((isToCompress ? 1 : 0) | (commander->IsAesUsed ? 2 : 0))));
        pack.End += data.Length;
        return true;
    });

    static bool Remove(Pack pack, string name)
    {
        bool removed = pack.RemoveAll(element => element.Name == name) > 0;
        pack.NeedsOptimize |= removed;
        return removed;
    }

    static byte[] Read(Pack pack, PackElement element)
    {
        byte[] data = new byte[element.Length];
        pack.File.Position = element.Offset;
        pack.File.ReadExactly(data);
        return data;
    }

    /// <summary>
    /// Writes End last, as the 8 bytes qb reads first, then cuts the file there so no bytes of a
    /// longer earlier index remain.
    /// </summary>
    public static bool pq(PackingCommander* commander) => Try(() =>
    {
        Pack pack = Get(commander);
        pack.File.Position = pack.End;
        BinaryWriter writer = new BinaryWriter(pack.File);
        writer.Write(pack.IndexType);
        writer.Write(pack.Count);
        foreach (PackElement element in pack)
        {
            writer.Write(element.Name);
            writer.Write(BitConverter.GetBytes(element.Offset), 0, pack.IndexType == 1 ? 8 : 4);
            writer.Write(element.Length);
            writer.Write(element.Flags);
        }
        writer.Write(pack.End);
        pack.File.SetLength(pack.File.Position);
        return true;
    });

    /// <summary>
    /// Undoes pr in reverse order, decrypting and then decompressing. An unknown name gives a null
    /// element, so Read throws and the call returns false.
    /// </summary>
    public static bool pp(PackingCommander* commander, sbyte* fileName, sbyte* targetPath) => Try(() =>
    {
        Pack pack = Get(commander);
        string name = new string(fileName);
        PackElement element = pack.Find(candidate => candidate.Name == name);
        byte[] data = Read(pack, element);
        if ((element.Flags & 2) != 0)
        {
            Cfb(aes, data, false);
        }
        File.WriteAllBytes(new string(targetPath), (element.Flags & 1) != 0 ? Decompress(new MemoryStream(data), false) : data);
        return true;
    });

    public static bool po(PackingCommander* commander, sbyte* fileName) => Try(() => Remove(Get(commander), new string(fileName)));

    public static void pn(PackingCommander* commander) => Try(() => Get(commander).NeedsOptimize = true);

    /// <summary>
    /// Copies each element down to a running end in list order, then writes the index. Each element
    /// is read whole before being written, and the copy relies on list order following file order.
    /// For example, elements of 40 and 30 bytes at 100 and 200 move to 0 and 40, and End becomes
    /// 70.
    /// </summary>
    public static bool pm(PackingCommander* commander) => Try(() =>
    {
        Pack pack = Get(commander);
        if (pack.NeedsOptimize)
        {
            long end = 0;
            for (int i = 0; i < pack.Count; i++)
            {
                byte[] data = Read(pack, pack[i]);
                pack.File.Position = end;
                pack.File.Write(data);
                pack[i] = pack[i] with { Offset = end };
                end += data.Length;
            }
            pack.End = end;
            pack.NeedsOptimize = false;
        }
        return pq(commander);
    });

    /// <summary>
    /// With no archive held this does nothing, so a second call has no effect.
    /// </summary>
    public static void pl(PackingCommander* commander)
    {
        Pack pack = Get(commander);
        if (pack != null)
        {
            pack.File.Dispose();
            GCHandle.FromIntPtr(commander->Pack).Free();
            commander->Pack = 0;
        }
    }

    public static void pk(int level) => compressLevel = level;

    static byte[] Gzip(ReadOnlySpan<byte> data)
    {
        MemoryStream output = new MemoryStream();
        using (GZipStream gzip = new GZipStream(output, new ZLibCompressionOptions { CompressionLevel = compressLevel }))
        {
            gzip.Write(data);
        }
        return output.ToArray();
    }

    static byte[] Decompress(Stream input, bool isBrotli)
    {
        MemoryStream output = new MemoryStream();
        using Stream decoder = isBrotli ? new BrotliStream(input, CompressionMode.Decompress) : new GZipStream(input, CompressionMode.Decompress);
        decoder.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Copies only when the whole result fits. Otherwise *destLen becomes 0 and the call returns
    /// false; a 20-byte result against a destLen of 8 fails this way.
    /// </summary>
    static bool Fit(byte[] result, void* destBuffer, int* destLen)
    {
        bool fits = result.AsSpan().TryCopyTo(new Span<byte>(destBuffer, *destLen));
        *destLen = fits ? result.Length : 0;
        return fits;
    }

    public static bool pj(void* destBuffer, int* destLen, void* sourceBuffer, int sourceLen) => Try(() => Fit(Gzip(new ReadOnlySpan<byte>(sourceBuffer, sourceLen)), destBuffer, destLen));

    public static bool pi(void* destBuffer, int* destLen, void* sourceBuffer, int sourceLen) => Try(() => Fit(Decompress(new UnmanagedMemoryStream((byte*)sourceBuffer, sourceLen), false), destBuffer, destLen));

    /// <summary>
    /// *destLen is the capacity on entry and the written size on return; 22 is the Brotli window in
    /// bits.
    /// </summary>
    public static bool ph(void* destBuffer, int* destLen, void* sourceBuffer, int sourceLen) => Try(() => BrotliEncoder.TryCompress(new ReadOnlySpan<byte>(sourceBuffer, sourceLen), new Span<byte>(destBuffer, *destLen), out *destLen, compressLevel, 22));

    public static bool pg(void* destBuffer, int* destLen, void* sourceBuffer, int sourceLen) => BrotliDecoder.TryDecompress(new ReadOnlySpan<byte>(sourceBuffer, sourceLen), new Span<byte>(destBuffer, *destLen), out *destLen);

    static bool DecompressToFile(sbyte* destFilePath, sbyte* sourceFilePath, bool isBrotli) => Try(() =>
    {
        File.WriteAllBytes(new string(destFilePath), Decompress(File.OpenRead(new string(sourceFilePath)), isBrotli));
        return true;
    });

    public static bool pf(sbyte* destFilePath, sbyte* sourceFilePath) => DecompressToFile(destFilePath, sourceFilePath, false);

    public static bool pe(sbyte* destFilePath, sbyte* sourceFilePath) => DecompressToFile(destFilePath, sourceFilePath, true);

    /// <summary>
    /// Works in place with 8-bit feedback and no padding, so any length keeps its size. Each call
    /// starts from a new zero-filled IV, so decoding needs no stored IV.
    /// </summary>
    static void Cfb(SymmetricAlgorithm algorithm, Span<byte> data, bool isEncoding)
    {
        byte[] iv = new byte[algorithm.BlockSize / 8];
        _ = isEncoding ? algorithm.EncryptCfb(data, iv, data, PaddingMode.None, 8) : algorithm.DecryptCfb(data, iv, data, PaddingMode.None, 8);
    }

    public static void pd(void* buffer, int bufferLength) => Cfb(des, new Span<byte>(buffer, bufferLength), false);

    public static void pc(void* buffer, int bufferLength) => Cfb(des, new Span<byte>(buffer, bufferLength), true);

    public static void pb(void* buffer, int bufferLength) => Cfb(aes, new Span<byte>(buffer, bufferLength), false);

    public static void pa(void* buffer, int bufferLength) => Cfb(aes, new Span<byte>(buffer, bufferLength), true);

    /// <summary>
    /// The copy gets its own GCHandle to the same object, so source and copy are destroyed
    /// separately; a 0 source copies as 0.
    /// </summary>
    public static void __ExceptionPtrCopy(void* destination, void* source)
    {
        nint handle = *(nint*)source;
        *(nint*)destination = handle == 0 ? 0 : GCHandle.ToIntPtr(GCHandle.Alloc(GCHandle.FromIntPtr(handle).Target));
    }

    /// <summary>
    /// Zeroing the slot means a second destroy finds nothing to free.
    /// </summary>
    public static void __ExceptionPtrDestroy(void* target)
    {
        if (*(nint*)target != 0)
        {
            GCHandle.FromIntPtr(*(nint*)target).Free();
        }
        *(nint*)target = 0;
    }
}
