/*
 * Managed mirror of the Win32 OPENFILENAME structure passed to GetOpenFileName: sequential layout
 * and CharSet.Auto keep field order and string encoding matching the native struct, so fields must
 * not be reordered. Dispose only suppresses finalization.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
public class FileOpenDialog : IDisposable
{
    /// <summary>
    /// Must hold Marshal.SizeOf of this object before the call, as FileOpenDialogReturnPath sets
    /// it.
    /// </summary>
    public int structSize = 0;
    public IntPtr dlgOwner = IntPtr.Zero;
    public IntPtr instance = IntPtr.Zero;
    public String filter = null;
    public String customFilter = null;
    public int maxCustFileter = 0;
    public int filterIndex = 0;
    public String file = null;
    public int maxFile = 0;
    public String fileTitle = null;
    public int maxFileTitle = 0;
    public String initialDir = null;
    public String title = null;
    public int flags = 0;
    public short fileOffset = 0;
    public short fileExtension = 0;
    public String defExt = null;
    public IntPtr custData = IntPtr.Zero;
    public IntPtr hook = IntPtr.Zero;
    public String templateName = null;
    public IntPtr reservedPtr = IntPtr.Zero;
    public int reservedInt = 0;
    public int flagsEx = 0;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
