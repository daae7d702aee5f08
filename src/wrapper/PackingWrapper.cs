/*
 * Exposes a native packing engine to managed callers through PackingWrapper. Each instance owns
 * one natively allocated PackingCommander and forwards its calls to a Module1 function, passing
 * that pointer as the first argument. The static members send buffer and file compression, and DES
 * and AES encoding, straight to Module1 without a commander. The commander is allocated in the
 * constructor and released by Dispose through ReleaseCommander. String arguments arrive as raw
 * pointers and are cast to sbyte* before forwarding.
 */
using System;
using System.Runtime.InteropServices;

namespace PackingLibrary
{
/// <summary>
/// The values are fixed because they cross to native code as an int. Each read, read-write and
/// write-only mode has a binary variant at the next odd number.
/// </summary>
public enum ReadTypeInDll : int
{
    RT_READ_ONLY = 0,
    RT_READ_ONLY_FOR_BINARY = 1,
    RT_READ_WRITE = 2,
    RT_READ_WRITE_FOR_BINARY = 3,
    RT_WRITE_ONLY = 4,
    RT_WRITE_ONLY_FOR_BINARY = 5,
}

public class PackingWrapper : IDisposable
{
    /// <summary>
    /// Null means no commander is held, and ReleaseCommander checks it so that a second Dispose
    /// does nothing.
    /// </summary>
    unsafe PackingCommander* m_commander = null;

    public unsafe PackingWrapper()
    {
        // The constructor allocates 24 bytes with Module1.@new, and ReleaseCommander frees the
        // block with the same size.
        m_commander = (PackingCommander*)Module1.@new(24u);
    }

    private unsafe void ReleaseCommander()
    {
        if (m_commander != null)
        {
            // Module1.qc receives the commander before its memory is freed. The field is then
            // reset to null so that a later call cannot free it twice.
            Module1.qc(m_commander);
            Module1.@delete(m_commander, 24u);
            m_commander = null;
        }
    }

	public unsafe void InitializeManager(void* fileFolderPath, void* fileNameWithoutExt)
    {
       Module1.qb(m_commander, (sbyte*)fileFolderPath, (sbyte*)fileNameWithoutExt, 0);
    }
	
    public unsafe int GetFileCount()
    {
       return Module1.py(m_commander);
    }

	public unsafe int GetIndexType()
    {
        return Module1.px(m_commander);
    }

    public unsafe void SetAesUsed(bool isAesUsed)
    {
        Module1.pw(m_commander, isAesUsed);
    }

    public unsafe void SetReadType(ReadTypeInDll readType)
    {
        Module1.pv(m_commander, readType);
    }

    public unsafe void FreeNameBuffer(void* nameBuffer)
    {
        // This method does not touch the commander; it only forwards the given buffer to
        // Module1.qf.
        Module1.qf(nameBuffer);
    }

    public unsafe bool TransformExtendedIndexType()
    {
        return Module1.ps(m_commander);
    }

    public unsafe bool AddElement(void* targetFilePath, bool isToCompress)
    {
        return Module1.pr(m_commander, (sbyte*)targetFilePath, isToCompress);
    }

    public unsafe bool WriteIndex()
    {
        return Module1.pq(m_commander);
    }

    public unsafe bool ExtractElementToFile(void* fileName, void* targetPath)
    {
        return Module1.pp(m_commander, (sbyte*)fileName, (sbyte*)targetPath);
    }

    public unsafe bool RemoveFile(void* fileName)
    {
        return Module1.po(m_commander, (sbyte*)fileName);
    }

    public unsafe void NeedToOptimize()
    {
        Module1.pn(m_commander);
    }

    public unsafe bool OptimizePack()
    {
        return Module1.pm(m_commander);
    }

    public unsafe void FinalizeCommander()
    {
        Module1.pl(m_commander);
    }

    public void SetCompressLevel(int level)
    {
        // Unlike the other instance methods, this one does not pass m_commander.
        Module1.pk(level);
    }

    /* [Callback 함수 포인터] */
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressExecutor(int current, int max);

    /* [Callback 함수 포인터] */
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ExceptionInfo(string info);

    /* [압축 관련] */
    public static unsafe bool CompressByGzip(void* destBuffer, int* destLen, void* sourceBuffer, int sourceLen)
    {
        // destLen goes by pointer while sourceLen goes by value, and the bool from Module1 is
        // returned unchanged.
        return Module1.pj(destBuffer, destLen, sourceBuffer, sourceLen);
    }

    public static unsafe bool DecompressByGzip(void* destBuffer, int* destLen, void* sourceBuffer, int sourceLen)
    {
        return Module1.pi(destBuffer, destLen, sourceBuffer, sourceLen);
    }

    public static unsafe bool CompressByBrotli(void* destBuffer, int* destLen, void* sourceBuffer, int sourceLen)
    {
        return Module1.ph(destBuffer, destLen, sourceBuffer, sourceLen);
    }

    public static unsafe bool DecompressByBrotli(void* destBuffer, int* destLen, void* sourceBuffer, int sourceLen)
    {
        return Module1.pg(destBuffer, destLen, sourceBuffer, sourceLen);
    }

    public static unsafe bool DecompressByGzipToFile(sbyte* destFilePath, sbyte* sourceFilePath)
    {
        return Module1.pf(destFilePath, sourceFilePath);
    }

    public static unsafe bool DecompressByBrotliToFile(sbyte* destFilePath, sbyte* sourceFilePath)
    {
        return Module1.pe(destFilePath, sourceFilePath);
    }

    /* [DES 인코딩 및 디코딩] */
    public static unsafe void DecodeDes(void* buffer, int bufferLength)
    {
        Module1.pd(buffer, bufferLength);
    }
    
    public static unsafe void EncodeDes(void* buffer, int bufferLength)
    {
        Module1.pc(buffer, bufferLength);
    }

    /* [AES 인코딩 및 디코딩] */
    public static unsafe void DecodeAes(void* buffer, int bufferLength)
    {
        Module1.pb(buffer, bufferLength);
    }

    public static unsafe void EncodeAes(void* buffer, int bufferLength)
    {
        Module1.pa(buffer, bufferLength);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Only the disposing path releases the commander; with false, nothing is freed here.
        if(disposing)
        {
            /* [관리되는 코드 영역] */
            ReleaseCommander();
        }
    }

    public void Dispose()
    {
        /* [권장 코드] */
        Dispose(true);
        GC.SuppressFinalize(this);
    }

}
}
