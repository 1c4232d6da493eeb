/*
 * Shows the Win32 common open-file dialog through comdlg32 and returns the chosen paths as a list.
 * Pick fills an OPENFILENAME record with a filter built from the given extensions and a zeroed
 * unmanaged buffer. It then calls GetOpenFileNameW, splits the result into paths and frees the
 * buffer on every exit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GarleTec;

internal static class OpenDialog
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OPENFILENAME
    {
        public int lStructSize; public nint hwndOwner, hInstance;
        public string? lpstrFilter; public nint lpstrCustomFilter; public int nMaxCustFilter, nFilterIndex;
        public nint lpstrFile; public int nMaxFile; public nint lpstrFileTitle; public int nMaxFileTitle;
        public string? lpstrInitialDir, lpstrTitle; public int Flags; public short nFileOffset, nFileExtension;
        public string? lpstrDefExt; public nint lCustData, lpfnHook, lpTemplateName, pvReserved;
        public int dwReserved, FlagsEx;
    }
    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetOpenFileNameW(ref OPENFILENAME ofn);

    const int OFN_EXPLORER = 0x00080000, OFN_FILEMUSTEXIST = 0x1000, OFN_PATHMUSTEXIST = 0x0800,
              OFN_ALLOWMULTISELECT = 0x200, OFN_NOCHANGEDIR = 8, Chars = 32768;

    public static List<string> Pick(nint owner, string label, IEnumerable<string> extensions)
    {
        var filter = string.Join(";", extensions.Select(e => "*" + e));
        // 65536 bytes hold 32768 UTF-16 characters, the count passed as nMaxFile; zeroing the
        // buffer first keeps the trailing terminators that the parsing below relies on.
        var buf = Marshal.AllocHGlobal(65536);
        try
        {
            Marshal.Copy(new byte[65536], 0, buf, 65536);
            var ofn = new OPENFILENAME
            {
                lStructSize = Marshal.SizeOf<OPENFILENAME>(), hwndOwner = owner,
                lpstrFilter = $"{label} ({filter})\0{filter}\0\0", nFilterIndex = 1,
                lpstrFile = buf, nMaxFile = Chars, lpstrTitle = "Attach a photo or PDF",
                Flags = OFN_EXPLORER | OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_ALLOWMULTISELECT | OFN_NOCHANGEDIR,
            };
            // Cancelling the dialog or any failure yields an empty list.
            if (!GetOpenFileNameW(ref ofn)) return new();
            // With the explorer and multiselect flags, several picked files come back as the
            // directory followed by each file name. The entries are separated by null characters
            // and end at the first empty entry. A single pick comes back as one full path.
            var parts = (Marshal.PtrToStringUni(buf, Chars) ?? "").Split('\0').TakeWhile(s => s.Length > 0).ToList();
            if (parts.Count <= 1) return parts;                                   // single file: full path
            return parts.Skip(1).Select(f => Path.Combine(parts[0], f)).ToList(); // dir + names
        }
        finally { Marshal.FreeHGlobal(buf); }
    }
}
