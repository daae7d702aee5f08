/*
 * Exercises PackingWrapper from a new temporary folder for each test instance. The tests create
 * archives, reopen them read-only, change and compact them, and round-trip the buffer codecs, file
 * codecs and ciphers. Strings are passed as ANSI HGlobal pointers. Files hold 500 'p' characters.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using PackingLibrary;
using static PackingLibrary.PackingWrapper;
using static PackingLibrary.ReadTypeInDll;
using Xunit;

public unsafe class PackingWrapperTests : IDisposable
{
    delegate bool Codec(void* dest, int* destLen, void* source, int sourceLen);
    delegate bool FileCodec(sbyte* dest, sbyte* source);

    static readonly string Text = new string('p', 500);
    static readonly byte[] Plain = Encoding.ASCII.GetBytes(Text);
    readonly string folder = Directory.CreateTempSubdirectory().FullName + "/";
    readonly PackingWrapper wrapper = new PackingWrapper();

    public void Dispose() => wrapper.Dispose();

    static sbyte* Ansi(string text) => (sbyte*)Marshal.StringToHGlobalAnsi(text);

    /// <summary>
    /// Every test archive is folder/data.pak, opened with the read type set just before.
    /// </summary>
    void Open(ReadTypeInDll readType)
    {
        wrapper.SetReadType(readType);
        wrapper.InitializeManager(Ansi(folder), Ansi("data"));
    }

    /// <summary>
    /// Only the element named a is stored compressed, so both flag paths are covered.
    /// </summary>
    bool Add(string name)
    {
        File.WriteAllText(folder + name, Text);
        return wrapper.AddElement(Ansi(folder + name), name == "a");
    }

    bool Extracts(string name) => wrapper.ExtractElementToFile(Ansi(name), Ansi(folder + "out")) && File.ReadAllText(folder + "out") == Text;

    [Theory, InlineData(false), InlineData(true)]
    public void PackedFilesReopenReadOnly(bool isAesUsed)
    {
        Open(RT_READ_WRITE);
        // data.pak does not exist yet, and read-write opens only existing files, so no archive is
        // held and each call fails.
        Assert.False(wrapper.TransformExtendedIndexType() || Add("a") || wrapper.WriteIndex());
        wrapper.SetAesUsed(isAesUsed);
        Open(RT_WRITE_ONLY_FOR_BINARY);
        Assert.True(Add("a") && Add("b") && wrapper.WriteIndex());
        Open(RT_READ_ONLY);
        // Only without AES does the uncompressed b leave the raw text visible in the file.
        Assert.Equal(!isAesUsed, File.ReadAllText(folder + "data.pak").Contains(Text));
        Assert.True(wrapper.GetFileCount() == 2 && Extracts("a") && Extracts("b"));
        Assert.False(Extracts("c") || Add("c") || wrapper.WriteIndex());
    }

    [Theory, InlineData(false), InlineData(true)]
    public void ChangedPackReopens(bool isExtended)
    {
        PackedFilesReopenReadOnly(false);
        long packed = new FileInfo(folder + "data.pak").Length;
        Open(RT_READ_WRITE);
        // The extended case switches once, sees the second switch fail and rewrites the index. The
        // other removes a, sees a repeated removal fail, re-adds b and compacts.
        Assert.True(isExtended ? wrapper.TransformExtendedIndexType() && !wrapper.TransformExtendedIndexType() && wrapper.WriteIndex()
            : wrapper.RemoveFile(Ansi("a")) && !wrapper.RemoveFile(Ansi("a")) && Add("b") && wrapper.OptimizePack());
        Open(RT_READ_ONLY);
        Assert.True(wrapper.GetIndexType() == (isExtended ? 1 : 0) && wrapper.GetFileCount() == (isExtended ? 2 : 1) && Extracts("b"));
        // Compaction drops the old data of a and b, while 8-byte offsets only enlarge the index.
        Assert.Equal(isExtended, new FileInfo(folder + "data.pak").Length >= packed);
    }

    /// <summary>
    /// Returns the output trimmed to the reported length, or null when the codec fails.
    /// </summary>
    static byte[] Run(Codec codec, byte[] source, int destSize = 4096)
    {
        byte[] dest = new byte[destSize];
        fixed (byte* destBuffer = dest, sourceBuffer = source)
        {
            return codec(destBuffer, &destSize, sourceBuffer, source.Length) ? dest[..destSize] : null;
        }
    }

    [Theory, InlineData(false), InlineData(true)]
    public void CompressedBufferAndFileComeBack(bool isBrotli)
    {
        Codec compress = isBrotli ? CompressByBrotli : CompressByGzip;
        Codec decompress = isBrotli ? DecompressByBrotli : DecompressByGzip;
        wrapper.SetCompressLevel(0);
        int stored = Run(compress, Plain).Length;
        wrapper.SetCompressLevel(9);
        byte[] packed = Run(compress, Plain);
        Assert.True(packed.Length < stored);
        Assert.Equal(Plain, Run(decompress, packed));
        // All three must fail: 8 bytes are too few for the output, 16 bytes cannot hold 500
        // decompressed bytes, and plain text is not compressed data.
        Assert.Null(Run(compress, Plain, 8) ?? Run(decompress, packed, 16) ?? Run(decompress, Plain));
        File.WriteAllBytes(folder + "in", packed);
        FileCodec toFile = isBrotli ? DecompressByBrotliToFile : DecompressByGzipToFile;
        Assert.True(toFile(Ansi(folder + "out"), Ansi(folder + "in")) && !toFile(Ansi(folder + "out"), Ansi(folder + "missing")));
        Assert.Equal(Text, File.ReadAllText(folder + "out"));
    }

    [Fact]
    public void EncodedBufferChangesAndComesBack()
    {
        // Nine bytes is not a multiple of either block size, which CFB without padding handles.
        byte[] data = Plain[..9];
        fixed (byte* buffer = data)
        {
            EncodeDes(buffer, 9);
            Assert.NotEqual(Plain[..9], data);
            DecodeDes(buffer, 9);
            EncodeAes(buffer, 9);
            Assert.NotEqual(Plain[..9], data);
            DecodeAes(buffer, 9);
        }
        Assert.Equal(Plain[..9], data);
    }
}
