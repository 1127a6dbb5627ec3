using System;

/// <summary>
/// NetController's read and write buffer. Bytes between readIndex and writeIndex are unread; the
/// room after writeIndex is free.
/// </summary>
public class ByteArray
{
    /// <summary>
    /// Below this many unread bytes CheckAndMoveBytes moves them to the front, which costs little.
    /// </summary>
    const int MOVE_LIMIT = 8;
    public byte[] bytes;
    public int readIndex = 0;
    public int writeIndex = 0;

    public int Length { get { return writeIndex - readIndex; } }
    public int Remain { get { return bytes.Length - writeIndex; } }

    public ByteArray(int size)
    {
        bytes = new byte[size];
    }
    /// <summary>
    /// Wraps the array without copying; all of it counts as unread.
    /// </summary>
    public ByteArray(byte[] defaultBytes)
    {
        bytes = defaultBytes;
        writeIndex = defaultBytes.Length;
    }

    /// <summary>
    /// Grows the buffer to hold at least size bytes, with the unread bytes moved to the front. It
    /// never shrinks.
    /// </summary>
    public void ReSize(int size)
    {
        if(size <= bytes.Length)
        return;
        byte[] newBytes = new byte[size];
        Array.Copy(bytes, readIndex, newBytes, 0, Length);
        writeIndex = Length;
        readIndex = 0;
        bytes = newBytes;
    }
    public void CheckAndMoveBytes()
    {
        if(Length < MOVE_LIMIT){
            MoveBytes();
        }
    }
    public void MoveBytes()
    {
        int length = Length;
        Array.Copy(bytes, readIndex, bytes, 0, length);
        writeIndex = length;
        readIndex = 0;
    }
}
