/*
 * Keeps remembered sign-ins in the Windows Credential Manager as generic credentials of the
 * current user: the entry under the fixed target that the account window fills in at start, and
 * one entry per identifier under "<fixed target>/<identifier>" that the account switcher lists.
 * Any failure other than "not found" throws Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace IxdaRo.Launcher;

/// <summary>
/// Every call goes straight to the credential API. Nothing is cached, so each Read or List sees the
/// store as it is at that moment.
/// </summary>
internal static class SavedAccount
{
    const string FixedTarget = "IxdaRo/briberen.ru";
    const string OwnPrefix = FixedTarget + "/";
    /// <summary>
    /// Generic credential type, persistence on this machine for the current user, and the Win32
    /// not-found error code.
    /// </summary>
    const uint GenericType = 1, PersistLocalMachine = 2, ErrorNotFound = 1168;

    /// <summary>
    /// CredRead allocates the record, and it is freed in finally even if Unpack throws. The result
    /// is null when the target is missing or the record has no user name.
    /// </summary>
    internal static (string Identifier, string Password)? Read(string target)
    {
        if (!CredRead(target, GenericType, 0, out var handle)) return NotFound();
        try { return Unpack(handle); }
        finally { CredFree(handle); }
    }

    internal static (string Identifier, string Password)? ReadSaved(string identifier) => Read(OwnPrefix + identifier);

    /// <summary>
    /// Writes two entries, the given target and the per-identifier one. If the second write throws,
    /// the first stays written.
    /// </summary>
    internal static void Save(string target, string identifier, string password)
    {
        Write(target, identifier, password);
        Write(OwnPrefix + identifier, identifier, password);
    }

    /// <summary>
    /// The trailing "*" filter matches only the per-identifier entries. The result is an array of
    /// record pointers read one IntPtr apart, and a single CredFree releases the whole array.
    /// </summary>
    internal static string[] List()
    {
        if (!CredEnumerate(OwnPrefix + "*", 0, out var count, out var list))
        {
            NotFound();
            return [];
        }
        try
        {
            var names = new List<string>();
            for (var index = 0; index < count; index++)
            {
                // Records without a user name are skipped, so the count of names can be lower than
                // count.
                if (Unpack(Marshal.ReadIntPtr(list, index * IntPtr.Size)) is var (identifier, _)) names.Add(identifier);
            }
            return names.ToArray();
        }
        finally { CredFree(list); }
    }

    /// <summary>
    /// Missing entries are ignored. The fixed entry is removed only when it holds the same
    /// identifier, compared without regard to case.
    /// </summary>
    internal static void Forget(string identifier)
    {
        Delete(OwnPrefix + identifier);
        if (Read(FixedTarget) is var (saved, _) && string.Equals(saved, identifier, StringComparison.OrdinalIgnoreCase)) Delete(FixedTarget);
    }

    static void Write(string target, string identifier, string password)
    {
        // Stored as UTF-16 bytes with no terminator: "abc" becomes 6 bytes.
        var blob = Encoding.Unicode.GetBytes(password);
        // At least one byte is allocated, so an empty password still gets a real pointer while its
        // size stays 0.
        var pointer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, pointer, blob.Length);
            var credential = new Credential { Type = GenericType, TargetName = target, UserName = identifier, CredentialBlob = pointer, CredentialBlobSize = (uint)blob.Length, Persist = PersistLocalMachine };
            // The parameterless Win32Exception takes the last error of CredWrite.
            if (!CredWrite(ref credential, 0)) throw new Win32Exception();
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }

    static void Delete(string target)
    {
        if (!CredDelete(target, GenericType, 0)) NotFound();
    }

    static (string Identifier, string Password)? Unpack(IntPtr handle)
    {
        var credential = Marshal.PtrToStructure<Credential>(handle);
        // The byte count halved is the length in UTF-16 characters: 6 bytes give 3 characters.
        var password = credential.CredentialBlobSize == 0 ? "" : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        return credential.UserName is { Length: > 0 } identifier ? (identifier, password) : null;
    }

    /// Gives null for "not found" and throws for any other failure of the last call.
    static (string Identifier, string Password)? NotFound() =>
        Marshal.GetLastPInvokeError() == ErrorNotFound ? null : throw new Win32Exception();

    /// <summary>
    /// Sequential Unicode layout in the native field order, so the strings marshal as UTF-16
    /// pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// SetLastError lets NotFound read this call's error code through GetLastPInvokeError.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredEnumerate(string filter, uint flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll")]
    static extern void CredFree(IntPtr buffer);
}
