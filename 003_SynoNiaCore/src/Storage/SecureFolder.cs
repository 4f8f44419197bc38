using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace SynoNia.Core.Storage;

/// <summary>
/// Makes a folder MelvitraPinner's own, and proves it on every use.
///
/// A user can write to the folder the game puts mod data in, because the game lets them
/// install mods. So a name inside that folder is not proof anyone made it: a mod can contain
/// the same name, and a mod can be a directory junction, and then a backup or a delete writes
/// somewhere else entirely. Checking where a path is before using it is always a gap between
/// the check and the use. So the folder is opened and held, looked at through the open handle,
/// and its rules are written on a handle that is checked to be the same folder. If it is a
/// link, or it had to be ours and its owner is not trusted, or its rules would not be written,
/// MelvitraPinner stops there and leaves it alone.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SecureFolder
{
    private const uint READ_CONTROL = 0x00020000;
    private const uint WRITE_DAC = 0x00040000;
    private const uint WRITE_OWNER = 0x00080000;
    private const uint FILE_READ_ATTRIBUTES = 0x80;
    private const uint FILE_SHARE_READ = 1;
    private const uint FILE_SHARE_WRITE = 2;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    private const uint OWNER_SECURITY_INFORMATION = 1;
    private const uint DACL_SECURITY_INFORMATION = 4;
    private const int ERROR_ALREADY_EXISTS = 183;

    public static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    /// <summary>SYSTEM.</summary>
    public static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    public static readonly SecurityIdentifier Users = new(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>NT SERVICE\TrustedInstaller: owns every file a servicing update put down.</summary>
    private static readonly SecurityIdentifier TrustedInstaller =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    public sealed class Held : IDisposable
    {
        private readonly List<SafeFileHandle> _handles = [];
        internal readonly List<string> ChangedList = [];

        /// <summary>The folders this call made, or whose rules it changed.</summary>
        public IReadOnlyList<string> Changed => ChangedList;

        internal void Add(SafeFileHandle h) => _handles.Add(h);

        public void Dispose()
        {
            foreach (var h in _handles) h.Dispose();
            _handles.Clear();
        }
    }

    /// <summary>
    /// The rules a folder is to carry: <paramref name="owner"/> owns it, the administrators and
    /// SYSTEM hold it outright, and <paramref name="reader"/> gets only what it needs - by default
    /// that is read and run. No inheritance from anything above it is brought in; the rules are
    /// inherited by what is inside it.
    /// </summary>
    public static DirectorySecurity Rules(SecurityIdentifier owner, SecurityIdentifier reader,
        FileSystemRights readerRights = FileSystemRights.ReadAndExecute)
    {
        var d = new DirectorySecurity();
        d.SetOwner(owner);
        d.SetAccessRuleProtection(true, false);
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        d.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        d.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        d.AddAccessRule(new FileSystemAccessRule(reader, readerRights, inherit, PropagationFlags.None, AccessControlType.Allow));
        return d;
    }

    /// <summary>
    /// Makes every folder from <paramref name="top"/> down to <paramref name="dir"/> carry the
    /// rules <paramref name="rulesFor"/> gives for it, and returns handles on all of them; keep
    /// the result until every file in it has been opened or written.
    /// A folder at or below <paramref name="oursFrom"/> that already existed must be owned by
    /// <paramref name="owner"/> or a trusted account. Nothing above <paramref name="top"/> may be
    /// a link, and no folder on the way down may be one.
    /// </summary>
    public static Held Make(string top, string dir, Func<string, DirectorySecurity> rulesFor,
        SecurityIdentifier owner, string? oursFrom = null)
    {
        var top_ = Full(top);
        var dir_ = Full(dir);
        if (!SameOrBelow(dir_, top_))
            throw new ArgumentException(dir + " is not in " + top, nameof(dir));
        var ours_ = oursFrom is null ? null : Full(oursFrom);
        // Only the folders above top are checked by path here; top and everything below it are
        // checked on open handles in MakeOne.
        var parent = NoLinks.FirstLinkUpTo(Path.GetDirectoryName(top_));
        if (parent is not null)
            throw new IOException(parent + " is a link: not used");

        var levels = new List<string>();
        // Builds the chain from dir upward, stopping once top is reached; reversed, it runs top
        // first, so each folder is checked and held before anything inside it is made. Example:
        // top C:\A and dir C:\A\B\C give C:\A, C:\A\B, C:\A\B\C.
        for (var d = dir_; d is not null; d = d.Length > top_.Length ? Path.GetDirectoryName(d) : null)
            levels.Add(d);
        levels.Reverse();

        var held = new Held();
        try
        {
            foreach (var level in levels)
                held.Add(MakeOne(level, rulesFor(level), owner, ours_ is not null && SameOrBelow(level, ours_), held.ChangedList));
            return held;
        }
        catch
        {
            held.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Removes every file in <paramref name="dir"/> that is a link, or whose owner is not
    /// <paramref name="owner"/>, the administrators, SYSTEM or what servicing left: something put
    /// there that is not MelvitraPinner's to have left. Each removal is logged; when some cannot be
    /// removed, they are listed in the exception thrown at the end.
    /// </summary>
    public static void DeleteForeignFiles(string dir, SecurityIdentifier owner, Action<string> log)
    {
        var failed = new List<string>();
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles())
        {
            try
            {
                // A link is removed whoever owns it; only ordinary files are kept for a trusted
                // owner.
                if ((f.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    var who = f.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    // A file whose owner cannot be read as a SID is removed.
                    if (who is not null && Trusted(who, owner)) continue;
                }
                f.Delete();
                log(f.Name + " removed from " + dir + ": not put there by an administrator");
            }
            catch (Exception e) { failed.Add(f.Name + " (" + e.Message + ")"); }
        }
        if (failed.Count > 0)
            throw new IOException("not put there by an administrator, and cannot be removed from " + dir + ": "
                                  + string.Join(", ", failed));
    }

    /// <summary>
    /// One level: the folder is made with its rules if it is not there, then opened without
    /// following a reparse point - so a link is seen as a link - and looked at through that
    /// handle. When its rules differ from the ones wanted, they are written.
    /// </summary>
    private static SafeFileHandle MakeOne(string level, DirectorySecurity rules, SecurityIdentifier owner, bool mustBeOurs, List<string> changed)
    {
        var sd = rules.GetSecurityDescriptorBinaryForm();
        // Create returns false when the folder was already there; only a folder that already
        // existed has its owner checked below.
        var made = Create(level, sd);
        // FILE_FLAG_OPEN_REPARSE_POINT opens a junction itself instead of its target, so the
        // attribute check below sees the link.
        var h = Open(level, READ_CONTROL | FILE_READ_ATTRIBUTES);
        try
        {
            var info = Info(h, level);
            if ((info.Attributes & 0x400) != 0) // reparse point
                throw new IOException(level + " is a link (a junction or mount point): not used");
            if ((info.Attributes & 0x10) == 0) // directory
                throw new IOException(level + " is not a folder: not used");

            var before = ReadSecurity(h, level);
            // A folder this call made is taken as ours; only one that already existed at or below
            // oursFrom must have a trusted owner.
            if (!made && mustBeOurs
                && (before.Owner is null || !Trusted(before.Owner, owner)))
                throw new IOException(level + " was made by somebody else (" + before.Owner + "): not used");
            // The descriptor MelvitraPinner made is checked against the one the folder carries,
            // so a folder that already has MelvitraPinner's rules needs nothing done to it.
            var changedRules = !Same(before, new RawSecurityDescriptor(sd, 0));
            if (changedRules)
                Apply(level, h, info, sd, before.Owner != owner);
            // A folder is reported when it was made, even if its rules were already right.
            if (made || changedRules) changed.Add(level);
            return h;
        }
        catch { h.Dispose(); throw; }
    }

    private static bool Create(string level, byte[] sd)
    {
        // The descriptor is pinned so its address stays valid while CreateDirectoryW reads it.
        var pin = GCHandle.Alloc(sd, GCHandleType.Pinned);
        try
        {
            var sa = new SECURITY_ATTRIBUTES
            {
                Length = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                SecurityDescriptor = pin.AddrOfPinnedObject(),
            };
            if (CreateDirectoryW(level, ref sa)) return true;
            var c = Marshal.GetLastPInvokeError();
            if (c == ERROR_ALREADY_EXISTS) return false;
            throw new IOException(level + " could not be made: " + new Win32Exception(c).Message);
        }
        finally { pin.Free(); }
    }

    private static SafeFileHandle Open(string level, uint access)
    {
        var h = CreateFileW(level, access,
            FILE_SHARE_READ | FILE_SHARE_WRITE,
            IntPtr.Zero, OPEN_EXISTING,
            FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
        if (h.IsInvalid)
        {
            var c = Marshal.GetLastPInvokeError();
            h.Dispose();
            throw new IOException(level + " cannot be held: " + new Win32Exception(c).Message);
        }
        return h;
    }

    /// <summary>
    /// Writes the wanted rules on the folder, and its owner only when that has to change.
    /// <para>
    /// The folder is named again, and opened for writing of its rules, because the handle that
    /// is held is read-only there; and it must be the same folder that was held - the volume
    /// and the file index are checked on the new handle before the rules are written,
    /// so what was looked at is what is made safe.
    /// </para>
    /// </summary>
    private static void Apply(string level, SafeFileHandle held, BY_HANDLE_FILE_INFORMATION heldInfo, byte[] sd, bool ownerChanges)
    {
        // A second open is needed because the held handle lacks WRITE_DAC; the path could now name
        // a different folder, so its identity is compared below.
        using var h = Open(level, READ_CONTROL | WRITE_DAC | FILE_READ_ATTRIBUTES | (ownerChanges ? WRITE_OWNER : 0));
        var info = Info(h, level);
        // Volume serial plus file index identify one folder on one volume; any difference, or a
        // link appearing, means the name was swapped after the first look.
        if (info.VolumeSerialNumber != heldInfo.VolumeSerialNumber
            || info.FileIndexHigh != heldInfo.FileIndexHigh
            || info.FileIndexLow != heldInfo.FileIndexLow
            || (info.Attributes & 0x400) != 0)
            throw new IOException(level + " changed while it was made safe: not used");
        var what = DACL_SECURITY_INFORMATION
                    | (ownerChanges ? OWNER_SECURITY_INFORMATION : 0);
        if (!SetKernelObjectSecurity(h, what, sd))
            throw new IOException(level + " could not be locked: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message);
        // Keeps the first handle open until the write is done, so the original folder cannot be
        // removed and its file index taken by another in between.
        GC.KeepAlive(held); // the folder must stay held until it has been made safe
    }

    private static RawSecurityDescriptor ReadSecurity(SafeFileHandle h, string level)
    {
        // The first call only asks for the needed size; a failure here is expected, and the real
        // read is checked below.
        GetKernelObjectSecurity(h, OWNER_SECURITY_INFORMATION | DACL_SECURITY_INFORMATION, null, 0, out uint need);
        // The 20 bytes are the size of a bare self-relative descriptor header, so the buffer is
        // never empty even if need comes back 0.
        var buf = new byte[(int)Math.Max(need, 20u)];
        if (!GetKernelObjectSecurity(h,
                OWNER_SECURITY_INFORMATION | DACL_SECURITY_INFORMATION,
                buf, (uint)buf.Length, out _))
            throw new IOException(level + ": its rules cannot be read: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message);
        return new RawSecurityDescriptor(buf, 0);
    }

    private static bool Same(RawSecurityDescriptor now, RawSecurityDescriptor wanted)
    {
        // A DACL without the protected flag still takes inherited entries from above, so it never
        // counts as matching even with the same entries.
        if (now.Owner != wanted.Owner
            || (now.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0) return false;
        if (now.DiscretionaryAcl is not { } a
            || wanted.DiscretionaryAcl is not { } b || a.BinaryLength != b.BinaryLength) return false;
        var x = new byte[a.BinaryLength];
        var y = new byte[b.BinaryLength];
        a.GetBinaryForm(x, 0);
        b.GetBinaryForm(y, 0);
        // The entries are compared byte for byte, so the same entries in another order count as a
        // difference and are rewritten.
        return x.AsSpan().SequenceEqual(y);
    }

    private static BY_HANDLE_FILE_INFORMATION Info(SafeFileHandle h, string level)
    {
        if (!GetFileInformationByHandle(h, out var info))
            throw new IOException(level + " cannot be looked at: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message);
        return info;
    }

    private static bool Trusted(SecurityIdentifier who, SecurityIdentifier owner)
        => who == owner || who == Administrators || who == LocalSystem || who == TrustedInstaller;

    private static string Full(string p) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));

    private static bool SameOrBelow(string path, string root)
        => string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    [DllImport("kernel32.dll", EntryPoint = "CreateDirectoryW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool CreateDirectoryW(string path, ref SECURITY_ATTRIBUTES attributes);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out BY_HANDLE_FILE_INFORMATION info);

    [DllImport("advapi32.dll", EntryPoint = "GetKernelObjectSecurity", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool GetKernelObjectSecurity(SafeFileHandle handle, uint what, byte[]? descriptor, uint length, out uint needed);

    [DllImport("advapi32.dll", EntryPoint = "SetKernelObjectSecurity", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool SetKernelObjectSecurity(SafeFileHandle handle, uint what, byte[] descriptor);

    /// <summary>
    /// Pack 4 lays the FILETIME fields out as the native struct does; with default packing the
    /// 8-byte fields would be padded and later fields would land in the wrong place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct BY_HANDLE_FILE_INFORMATION
    {
        public uint Attributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    private struct SECURITY_ATTRIBUTES
    {
        public int Length;
        public nint SecurityDescriptor;
        public int InheritHandle;
    }
}
