/*
 * Wraps the Win32 calls the program needs to delete items, wipe volumes and inspect disks, and
 * turns failed calls into IOExceptions. Path helpers pass names through Long so kernel32 accepts
 * paths longer than 260 characters. Device helpers take a handle from Open and send control codes
 * through DeviceIoControl. Error builds an IOException whose HResult carries the Win32 code, and
 * Code reads it back, which lets DiskNumbersOfVolume decide which failures mean no disk. Entries,
 * Volumes and Streams share one pattern: a first call, a loop on the next call, then the find
 * handle closed in finally.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TotalDelete
{
    static class Native
    {
        /// <summary>
        /// Write-attributes access right, used only by SetTimes so it can change timestamps without
        /// read or write access to the data.
        /// </summary>
        const uint FILE_WRITE_ATTRIBUTES = 0x100;

        /// <summary>
        /// Access, share and creation values for CreateFile; Share lets others read and write while
        /// a handle is open, and ShareAll also lets them delete or rename.
        /// </summary>
        internal const uint Read = 0x80000000;
        internal const uint Write = 0x40000000;
        internal const uint Share = 3;
        internal const uint ShareRead = 1;
        internal const uint ShareAll = 7;
        internal const uint CreateNew = 1;
        internal const uint OpenExisting = 3;
        /// <summary>
        /// Values for the flags argument of CreateFile; Backup is also what allows a folder rather
        /// than a file to be opened, as SetTimes does.
        /// </summary>
        internal const uint WriteThrough = 0x80000000;
        internal const uint NoBuffer = 0x20000000;
        internal const uint Sequential = 0x08000000;
        internal const uint DeleteOnClose = 0x04000000;
        internal const uint Backup = 0x02000000;
        /// <summary>
        /// Control codes for DeviceIoControl, passed either by callers through Control or by the
        /// dedicated methods below, which parse each output at fixed byte offsets.
        /// </summary>
        internal const uint LockVolume = 589848;
        internal const uint DismountVolume = 589856;
        internal const uint ExtendedIO = 589955;
        internal const uint GetLength = 475228;
        internal const uint Extents = 5636096;
        internal const uint DeviceNumber = 2953344;
        internal const uint UpdateProperties = 459072;
        internal const uint ManageDataSet = 2987012;
        internal const uint ReinitializeMedia = 2987584;

        /// <summary>
        /// On failure this returns an invalid SafeFileHandle rather than null; Open checks
        /// IsInvalid and raises the error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec,
                                                         uint creation, uint flags, IntPtr template);

        /// <summary>
        /// Overload for calls that read a result into a managed byte array, with no input or an
        /// IntPtr input.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr input, int inputLength,
                                                    byte[] output, int outputLength, out int returned,
                                                    IntPtr overlapped);

        /// <summary>
        /// Overload for calls that send a managed byte array and expect no output, as Trim does.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] input, int inputLength,
                                                    IntPtr output, int outputLength, out int returned,
                                                    IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetFilePointerEx(SafeFileHandle h, long position, out long result, uint origin);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetFileSizeEx(SafeFileHandle h, out long size);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(SafeFileHandle h, IntPtr buffer, int count, out int actual, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(SafeFileHandle h, IntPtr buffer, int count, out int actual, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FlushFileBuffers(SafeFileHandle h);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr VirtualAlloc(IntPtr p, UIntPtr size, uint allocation, uint protection);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool VirtualFree(IntPtr p, UIntPtr size, uint kind);

        [DllImport("kernel32.dll")]
        internal static extern uint SetThreadExecutionState(uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetDriveType(string root);

        // Attributes, times and size of a single file
        [StructLayout(LayoutKind.Sequential)]
        internal struct FileInfo
        {
            /// <summary>
            /// Fields follow BY_HANDLE_FILE_INFORMATION in order, so they must not be reordered;
            /// the size is SizeHigh shifted left 32 bits ORed with SizeLow.
            /// </summary>
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        // Attributes of one file
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetFileInformationByHandle(SafeFileHandle h, out FileInfo info);

        // One member of data stream listing
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StreamData
        {
            /// <summary>
            /// Size is the stream length in bytes, and Name has the form ":name:$DATA"; the fixed
            /// string length must match the native name buffer or marshalling misreads the struct.
            /// </summary>
            public long Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
            public string Name;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr FindFirstStreamW(string file, int level, out StreamData data, int flags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool FindNextStreamW(IntPtr find, out StreamData data);

        // One member of a directory listing
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FindData
        {
            /// <summary>
            /// Follows WIN32_FIND_DATAW; Reserved0 holds the reparse tag when the reparse point
            /// attribute is set, which ReparseTag relies on.
            /// </summary>
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
            public uint SizeHigh, SizeLow, Reserved0, Reserved1;
            /// <summary>
            /// The lengths 260 and 14 match the native name buffers; changing either one shifts
            /// every later byte.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string Alternate;
        }

        [DllImport("kernel32.dll", EntryPoint = "FindFirstFileW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr FindFirstFileW(string file, out FindData data);

        [DllImport("kernel32.dll")]
        static extern bool FindClose(IntPtr find);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool FindNextFileW(IntPtr find, out FindData data);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetFileAttributesW(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetFileAttributesW(string path, uint attributes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileW(string from, string to);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool DeleteFileW(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool RemoveDirectoryW(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateDirectoryW(string path, IntPtr security);

        // Attributes of one item, false if it is not there
        internal static bool TryAttributes(string path, out FileAttributes attributes)
        {
            // GetFileAttributesW returns all bits set on failure, so uint.MaxValue alone marks a
            // missing or unreadable item, and attributes then holds meaningless bits.
            uint a = GetFileAttributesW(Long(path));
            attributes = (FileAttributes)a;
            return a != uint.MaxValue;
        }

        // Attributes of one item
        internal static FileAttributes Attributes(string path)
        {
            FileAttributes a;
            // Error reads the last Win32 error, which is still the one left by GetFileAttributesW
            // because no other native call runs in between.
            if (!TryAttributes(path, out a))
                throw Error("Položku nelze přečíst");
            return a;
        }

        // Replace file attributes
        internal static void SetAttributes(string path, FileAttributes attributes)
        {
            // Replaces the whole attribute set, so any bits that should survive must be included
            // in the value passed.
            if (!SetFileAttributesW(Long(path), (uint)attributes))
                throw Error("Atributy nelze změnit");
        }

        // Rename same volume item
        internal static void Move(string from, string to)
        {
            // No flags are passed, so the call fails when an item with the target name already
            // exists instead of replacing it.
            if (!MoveFileW(Long(from), Long(to)))
                throw Error("Přejmenování selhalo");
        }

        // Remove one file without its attributes
        internal static void DeleteFile(string path)
        {
            // DeleteFileW refuses read-only files, so that attribute has to be cleared first
            // through SetAttributes.
            if (!DeleteFileW(Long(path)))
                throw Error("Soubor nelze odstranit");
        }

        // Remove one empty folder
        internal static void DeleteDirectory(string path)
        {
            // RemoveDirectoryW fails on a folder that still has entries, so its contents must be
            // removed first.
            if (!RemoveDirectoryW(Long(path)))
                throw Error("Složku nelze odstranit");
        }

        // Create one folder
        internal static void CreateDirectory(string path)
        {
            // A null security pointer gives the folder default security; an existing folder makes
            // the call fail and throw.
            if (!CreateDirectoryW(Long(path), IntPtr.Zero))
                throw Error("Složku nelze vytvořit");
        }

        // Every direct item of a folder with its size
        internal static System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<string, long>> Entries(string folder)
        {
            // Each pair holds the bare item name, not a full path, plus the byte size from the
            // listing; subfolders appear too, since attributes are not returned.
            var list = new System.Collections.Generic.List<
                System.Collections.Generic.KeyValuePair<string, long>>();
            FindData data;
            // Trailing backslashes are trimmed before "\*" is added, so "C:\Data\" becomes
            // "\\?\C:\Data\*" and a root "C:\" becomes "\\?\C:\*".
            IntPtr find = FindFirstFileW(Long(folder.TrimEnd('\\')) + "\\*", out data);
            if (find == Invalid)
            {
                if (Marshal.GetLastWin32Error() == 2) // no matching items
                    return list;
                throw Error("Složku nelze projít");
            }
            try
            {
                do
                {
                    // Skips the entries the listing gives for the folder itself and its parent,
                    // leaving only real items.
                    if (data.Name == "." || data.Name == "..")
                        continue;
                    // Joins the two 32-bit halves: SizeHigh 1 and SizeLow 5 give 4294967301 bytes;
                    // the shift binds tighter than the OR, so no extra parentheses are needed.
                    list.Add(new System.Collections.Generic.KeyValuePair<string, long>(
                        data.Name, (long)data.SizeHigh << 32 | data.SizeLow));
                }
                while (FindNextFileW(find, out data));
                // FindNextFileW returns false both at the end of the listing and on a real error;
                // the last error tells them apart, and only code 18 counts as a normal finish.
                int last = Marshal.GetLastWin32Error();
                if (last != 18) // no more files
                    throw Error("Složku nelze projít");
            }
            finally { FindClose(find); }
            return list;
        }

        // Size of one file in bytes
        internal static long FileSize(string path)
        {
            FindData data;
            // Looks the path up as a one-item listing, so the size comes from directory metadata
            // without opening the file; a wildcard path would report its first match.
            IntPtr find = FindFirstFileW(Long(path), out data);
            if (find == Invalid)
                throw Error("Soubor nelze přečíst");
            // The handle is closed at once, because only the first result is needed.
            FindClose(find);
            return (long)data.SizeHigh << 32 | data.SizeLow;
        }

        // Give an item one timestamp for creation, access and writing
        internal static void SetTimes(string path, DateTime utc)
        {
            try
            {
                // Opens with only write-attribute access and every share mode, so an item that
                // other handles are using can still be changed; the Backup flag lets folders be
                // opened as well.
                using (var h = CreateFile(Long(path), FILE_WRITE_ATTRIBUTES, ShareAll,
                                          IntPtr.Zero, OpenExisting, Backup, IntPtr.Zero))
                {
                    // A failed open returns silently, and the catch below swallows any exception,
                    // so callers never learn whether the times changed.
                    if (h.IsInvalid)
                        return;
                    // Converts to FILETIME ticks of 100 nanoseconds since 1601 UTC and passes the
                    // same value as the creation, access and write time.
                    long t = utc.ToFileTimeUtc();
                    SetFileTime(h, ref t, ref t, ref t);
                }
            }
            catch (Exception) { }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileTime(SafeFileHandle h, ref long created,
                                       ref long accessed, ref long written);

        // Windows error for a failed operation
        internal static IOException Error(string operation)
        {
            // Must run before any other native call, since it reads the code left by the most
            // recent call made with SetLastError.
            int code = Marshal.GetLastWin32Error();
            // Packs the Win32 code into an HRESULT with the Win32 facility, so code 5 yields
            // 0x80070005 and Code can later read 5 back from the low 16 bits.
            return new IOException(operation + ": " +
                                   new System.ComponentModel.Win32Exception(code).Message,
                                   unchecked((int)0x80070000 | (code & 0xFFFF)));
        }

        // Win32 error carried by an exception
        internal static int Code(Exception ex)
        {
            // Accepts any exception, but it only yields a real Win32 code when the HResult has
            // that form, as those built by Error do; other exceptions just yield their low 16
            // bits.
            return Marshal.GetHRForException(ex) & 0xFFFF;
        }

        // Handle to an existing item
        internal static SafeFileHandle Open(string path, uint access, uint share, uint flags)
        {
            // Same as the five-argument form with OpenExisting, so the item must already exist.
            return Open(path, access, share, OpenExisting, flags);
        }

        internal static SafeFileHandle Open(string path, uint access, uint share,
                                            uint creation, uint flags)
        {
            // The path is passed as given, without Long, so callers supply device or volume names
            // such as \\.\C: directly.
            var h = CreateFile(path, access, share, IntPtr.Zero, creation, flags, IntPtr.Zero);
            if (h.IsInvalid)
            {
                // The error is built before Dispose, because closing the handle could reset the
                // last Win32 error that the message reports.
                var ex = Error("Nelze otevřít " + path);
                h.Dispose();
                throw ex;
            }
            return h;
        }

        // Device control without data
        internal static void Control(SafeFileHandle h, uint code, string operation)
        {
            int returned;
            // Sends no input and expects no output; any failure throws with the given operation
            // text plus the system message.
            if (!DeviceIoControl(h, code, IntPtr.Zero, 0, null, 0, out returned, IntPtr.Zero))
                throw Error(operation);
        }

        // Lock a volume, retrying for a while
        internal static void Lock(SafeFileHandle h, string operation)
        {
            int returned;
            // Makes up to 24 attempts with 250 ms between them, about six seconds in all, because
            // the lock fails while other handles on the volume are open; the last failure is the
            // one thrown.
            for (int i = 0; ; i++)
            {
                if (DeviceIoControl(h, LockVolume, IntPtr.Zero, 0, null, 0, out returned, IntPtr.Zero))
                    return;
                if (i >= 23)
                    throw Error(operation);
                System.Threading.Thread.Sleep(250);
            }
        }

        // Exact byte length of a volume or disk
        internal static long Length(SafeFileHandle h)
        {
            var output = new byte[8];
            int returned;
            // The length comes back as one 64-bit little-endian value, and fewer than 8 returned
            // bytes count as a failure.
            if (!DeviceIoControl(h, GetLength, IntPtr.Zero, 0, output, output.Length, out returned, IntPtr.Zero) ||
                returned < 8)
                throw Error("Nelze zjistit délku média");
            return BitConverter.ToInt64(output, 0);
        }

        // Distinct disk numbers backing a mounted volume
        internal static System.Collections.Generic.List<uint> DiskNumbers(SafeFileHandle h)
        {
            // A 64 KiB buffer holds the extent count plus many 24-byte extents; a volume with more
            // extents than fit makes the call fail.
            var output = new byte[64 * 1024];
            int returned;
            if (!DeviceIoControl(h, Extents, IntPtr.Zero, 0, output, output.Length, out returned, IntPtr.Zero) ||
                returned < 8)
                throw Error("Nelze zjistit fyzický disk svazku");
            // The count sits at offset 0 and the extents start at offset 8, each 24 bytes long
            // with its disk number first.
            uint count = BitConverter.ToUInt32(output, 0);
            // Rejects a count the returned bytes cannot hold: with 56 bytes returned, (56 - 8) /
            // 24 allows at most 2 extents. A count of zero also throws.
            if (count == 0 || count > (uint)((returned - 8) / 24))
                throw new IOException("Neplatný seznam rozsahů svazku.");
            var disks = new System.Collections.Generic.List<uint>();
            for (long i = 0; i < count; i++)
            {
                uint disk = BitConverter.ToUInt32(output, 8 + (int)(i * 24));
                // A volume with several extents on one disk lists that disk only once, in order of
                // first appearance.
                if (!disks.Contains(disk))
                    disks.Add(disk);
            }
            return disks;
        }

        // Physical disk numbers of a volume, empty when it has no disk backing
        internal static System.Collections.Generic.List<uint> DiskNumbersOfVolume(string volume)
        {
            // Zero access asks only for a handle that can be queried, not for one that reads or
            // writes data.
            using (var h = Open(volume, 0, Share, 0))
            {
                try
                {
                    return DiskNumbers(h);
                }
                catch (IOException ex)
                {
                    // When the extent query fails, the device number query is tried; its 12-byte
                    // result holds the device type at offset 0 and the number at offset 4.
                    var info = new byte[12];
                    int got;
                    if (DeviceIoControl(h, DeviceNumber, IntPtr.Zero, 0, info, info.Length, out got, IntPtr.Zero) && got >= 12)
                    {
                        var disks = new System.Collections.Generic.List<uint>();
                        // A device that answers but is not a disk gives an empty list rather than
                        // an error.
                        if (BitConverter.ToUInt32(info, 0) == 7) // FILE_DEVICE_DISK
                            disks.Add(BitConverter.ToUInt32(info, 4));
                        return disks;
                    }
                    // Otherwise the extent error decides: these four codes give an empty list,
                    // which the method treats as no disk backing, and any other code rethrows the
                    // original exception.
                    int code = Code(ex);
                    if (code == 21 || code == 1112 ||
                        code == 1 || code == 50)
                        return new System.Collections.Generic.List<uint>();
                    throw;
                }
            }
        }

        // Long path form that allows paths longer than 260 characters
        internal static string Long(string path)
        {
            // Prefixed and device paths pass through unchanged; "\\server\share" becomes
            // "\\?\UNC\server\share" and "C:\x" becomes "\\?\C:\x". Anything else, such as a
            // relative path, is returned as it is, because the prefix turns off the normalization
            // that relative paths need.
            if (path.StartsWith(@"\\?\") || path.StartsWith(@"\\.\"))
                return path;
            if (path.StartsWith(@"\\"))
                return @"\\?\UNC\" + path.Substring(2);
            return path.Length >= 2 && path[1] == ':' ? @"\\?\" + path : path;
        }

        // Drive letter root of one volume, empty when it has none
        internal static string MountPoint(string volume)
        {
            // The API fills in names separated and ended by null characters; Math.Min keeps the
            // count within the buffer.
            var buffer = new char[4096];
            int returned;
            if (!GetVolumePathNamesForVolumeNameW(volume, buffer, buffer.Length, out returned))
                return "";
            var names = new string(buffer, 0, Math.Min(returned, buffer.Length));
            // Splitting on a lone null character drops the empty pieces; only a drive root of
            // exactly three characters, such as "c:\", counts, so folder mount points are skipped,
            // and the first match comes back upper-cased as "C:\".
            foreach (string name in names.Split(new char[1], StringSplitOptions.RemoveEmptyEntries))
                if (name.Length == 3 && name[1] == ':')
                    return name.ToUpperInvariant();
            return "";
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumePathNamesForVolumeNameW(string volume, char[] names, int count, out int needed);

        // Volume label and file system name of one mounted volume
        internal static bool VolumeInformation(string root, out string label, out string fs)
        {
            // A capacity of 261 leaves room for a 260-character name plus the terminator; both
            // outputs stay empty strings when the call fails.
            var labelBuffer = new StringBuilder(261);
            var fsBuffer = new StringBuilder(261);
            label = "";
            fs = "";
            if (!GetVolumeInformationW(root, labelBuffer, labelBuffer.Capacity,
                                       out _, out _, out _, fsBuffer, fsBuffer.Capacity))
                return false;
            label = labelBuffer.ToString();
            fs = fsBuffer.ToString();
            return true;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumeInformationW(string root, StringBuilder label, int labelSize,
                                                 out uint serial, out uint component, out uint flags,
                                                 StringBuilder fs, int fsSize);

        // Bytes the calling user may still use on one volume, undetectable counts as zero
        internal static long FreeBytes(string root)
        {
            long available, total, free;
            // Returns the space the calling user may use, which quotas can make smaller than the
            // free total; any failure gives 0, so 0 cannot tell a full volume from an unreadable
            // one.
            if (!GetDiskFreeSpaceExW(root, out available, out total, out free))
                return 0;
            return available;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetDiskFreeSpaceExW(string root, out long available, out long total, out long free);
        // Asks the device to trim the whole byte range of one volume
        internal static string Trim(SafeFileHandle h, long length)
        {
            // Builds a DEVICE_MANAGE_DATA_SET_ATTRIBUTES block: a 28-byte header whose range
            // fields point to offset 32, where padding keeps the one 16-byte range of start and
            // length aligned; that range covers the whole volume.
            var input = new byte[48];
            BitConverter.GetBytes(28).CopyTo(input, 0);            // structure size
            BitConverter.GetBytes(1).CopyTo(input, 4);             // trim action
            BitConverter.GetBytes(32).CopyTo(input, 20);           // range offset
            BitConverter.GetBytes(16).CopyTo(input, 24);           // range length
            BitConverter.GetBytes(0L).CopyTo(input, 32);           // first byte
            BitConverter.GetBytes(length).CopyTo(input, 40);       // byte length
            int returned;
            // Returns a status text instead of throwing, so a failed trim does not stop the
            // caller; codes 1 and 50 get the "not supported" text and any other failure gets the
            // generic one, each followed by the system message.
            if (DeviceIoControl(h, ManageDataSet, input, input.Length, IntPtr.Zero, 0, out returned,
                                IntPtr.Zero))
                return "odeslán";
            int code = Marshal.GetLastWin32Error();
            return (code == 1 || code == 50 ? "zařízení jej nepodporuje" : "selhal") +
                   " (" + new System.ComponentModel.Win32Exception(code).Message + ")";
        }

        // Asks the device to reinitialize its medium, null on success
        internal static string FirmwareErase(SafeFileHandle h)
        {
            int returned;
            // A failure is reported as the system message plus the numeric code rather than as an
            // exception.
            if (DeviceIoControl(h, ReinitializeMedia, IntPtr.Zero, 0, null, 0, out returned, IntPtr.Zero))
                return null;
            int code = Marshal.GetLastWin32Error();
            return new System.ComponentModel.Win32Exception(code).Message + " (kód " + code + ")";
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder name, int count);

        // Unique name of the volume mounted at one mount point
        internal static string VolumeGuid(string mountPoint)
        {
            // The API needs a trailing backslash, so "D:" becomes "D:\"; the result is a volume
            // name of the form \\?\Volume{...}\, also ending in a backslash.
            if (!mountPoint.EndsWith(@"\"))
                mountPoint += @"\";
            var name = new StringBuilder(128);
            if (!GetVolumeNameForVolumeMountPoint(mountPoint, name, name.Capacity))
                throw Error("Nelze určit svazek " + mountPoint);
            return name.ToString();
        }

        // Unique name of the volume holding one existing item
        internal static string VolumeGuidOfPath(string path)
        {
            // Finds the mount point that holds the path, which may be a folder mount rather than a
            // drive root, then maps it to the volume name.
            var mount = new StringBuilder(1024);
            if (!GetVolumePathName(path, mount, mount.Capacity))
                throw Error("Nelze určit jednotku souboru");
            return VolumeGuid(mount.ToString());
        }

        // Whether one existing item lives on one disk
        internal static bool PathOnDisk(string path, uint disk)
        {
            // The trailing backslash is trimmed, because opening a volume name with it opens the
            // root folder instead of the volume device.
            using (var h = Open(VolumeGuidOfPath(path).TrimEnd('\\'), 0, Share, 0))
                return DiskNumbers(h).Contains(disk);
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr FindFirstVolume(StringBuilder name, int count);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool FindNextVolume(IntPtr find, StringBuilder name, int count);

        [DllImport("kernel32.dll")]
        static extern bool FindVolumeClose(IntPtr find);

        // Mount point of the volume a path lives on
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumePathName(string file, StringBuilder volume, int count);

        // Every volume of the machine except optical and network drives
        internal static System.Collections.Generic.List<string> Volumes()
        {
            var list = new System.Collections.Generic.List<string>();
            var name = new StringBuilder(1024);
            // Names from FindFirstVolume end in a backslash, which GetDriveType needs; the stored
            // form drops it so the name can be opened as a device.
            IntPtr find = FindFirstVolume(name, name.Capacity);
            if (find == Invalid)
                throw Error("Nelze vyjmenovat svazky");
            try
            {
                do
                {
                    string root = name.ToString();
                    uint type = GetDriveType(root);
                    if (type != 5 && type != 4) // optical, network
                        list.Add(root.TrimEnd('\\'));
                }
                while (FindNextVolume(find, name, name.Capacity));
                // As in Entries, only code 18 marks the normal end of the listing.
                if (Marshal.GetLastWin32Error() != 18) // no more volumes
                    throw Error("Vyjmenování svazků selhalo");
            }
            finally { FindVolumeClose(find); }
            return list;
        }

        // Named data streams of one item
        internal static System.Collections.Generic.List<string> Streams(string path)
        {
            var list = new System.Collections.Generic.List<string>();
            StreamData data;
            // Level 0 asks for the standard stream records; names come back in the ":name:$DATA"
            // form and are kept that way in the list.
            IntPtr find = FindFirstStreamW(Long(path), 0, out data, 0);
            if (find == Invalid)
            {
                int code = Marshal.GetLastWin32Error();
                if (code == 38 || code == 87 || code == 50 || code == 1 || code == 120)
                    return list; // only the unnamed stream, or no stream support
                throw Error("Nelze vyjmenovat datové proudy");
            }
            try
            {
                do
                {
                    // Skips the unnamed main data stream, so an ordinary file with no extra
                    // streams yields an empty list.
                    if (string.Equals(data.Name, "::$DATA", StringComparison.OrdinalIgnoreCase))
                        continue;
                    list.Add(data.Name);
                }
                while (FindNextStreamW(find, out data));
            }
            finally { FindClose(find); }
            return list;
        }

        // Reparse tag of one item, zero when it is not a reparse point
        internal static uint ReparseTag(string path)
        {
            FindData data;
            // Trailing backslashes are trimmed so the item itself, not its contents, is looked up.
            IntPtr find = FindFirstFileW(Long(path.TrimEnd('\\')), out data);
            if (find == Invalid)
                throw Error("Nelze přečíst položku " + path);
            FindClose(find);
            // 0x400 is the reparse point attribute; only when it is set does Reserved0 hold a tag,
            // so plain items give 0.
            if ((data.Attributes & 0x400) == 0)
                return 0;
            return data.Reserved0;
        }

        // Writes the cached data of one volume to the device
        internal static void FlushVolume(string root)
        {
            try
            {
                // Skipped outside NT-based Windows; all errors, including a failed open, are
                // ignored.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return;
                // Takes the drive letter from root, so "C:\Temp" opens \\.\C:; flushing a volume
                // handle requires write access, so Read | Write is requested.
                using (var h = Open(@"\\.\" + root.Substring(0, 2), Read | Write, Share, 0))
                    FlushFileBuffers(h);
            }
            catch (Exception) { }
        }

        // Valid data length of the NTFS master file table, -1 when unknown
        internal static long MftSize(string root)
        {
            try
            {
                // A failed query or fewer than 64 returned bytes, for example on a volume that is
                // not NTFS, gives -1, as does any exception from opening.
                using (var h = Open(@"\\.\" + root.Substring(0, 2), Read, Share, 0))
                {
                    var output = new byte[128];
                    int r;
                    if (!DeviceIoControl(h, 589924 /* FSCTL_GET_NTFS_VOLUME_DATA */, IntPtr.Zero, 0, output, output.Length,
                                         out r, IntPtr.Zero) || r < 64)
                        return -1;
                    // The 64-bit value at offset 56 of the NTFS volume data block is the valid
                    // data length of the master file table.
                    return BitConverter.ToInt64(output, 56);
                }
            }
            catch (Exception) { return -1; }
        }

        // Waits for the drive to commit to medium what the last wipe wrote
        internal static void Settle(string root)
        {
            // A fresh GUID in the name keeps the probe from clashing with any existing file.
            string probe = System.IO.Path.Combine(root,
                "TotalDelete-settle-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Writing and then deleting a small file makes the file system issue new writes for
            // the flush to push out; each step ignores its own failure, so the wait always
            // happens.
            try { System.IO.File.WriteAllBytes(probe, new byte[16]); }
            catch (Exception) { }
            try { System.IO.File.Delete(probe); }
            catch (Exception) { }
            FlushVolume(root);
            // A fixed one-second pause follows the flush, since the device gives no feedback on
            // when it has finished.
            System.Threading.Thread.Sleep(1000);
        }

        // Starts or ends system sleep suppression
        internal static void KeepAwake(bool on)
        {
            try
            {
                // 0x80000001 sets continuous mode with the system required, and 0x80000000 clears
                // the requirement while keeping continuous mode; the state belongs to the calling
                // thread, so only a call from that same thread ends it.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    SetThreadExecutionState(on ? 0x80000001u : 0x80000000u);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The value -1 that FindFirstFileW, FindFirstStreamW and FindFirstVolume return on
        /// failure.
        /// </summary>
        static readonly IntPtr Invalid = new IntPtr(-1);
    }
}
