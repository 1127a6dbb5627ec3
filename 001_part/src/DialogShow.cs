/*
 * Imports comdlg32 GetOpenFileName, which fills a FileOpenDialog in place with the user's file
 * choice.
 */
using System.Runtime.InteropServices;

/// <summary>
/// 调用非托管dll库，操作弹窗
/// </summary>
public class DialogShow
{
    [DllImport("Comdlg32.dll", SetLastError = true, ThrowOnUnmappableChar = true, CharSet = CharSet.Auto)]
    public static extern bool GetOpenFileName([In, Out] FileOpenDialog dialog);
}
