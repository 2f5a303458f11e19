/*
 * Opens a whole physical disk, a single volume, an existing file or a self-deleting temporary file
 * as an ITarget. All reads and writes go through one page-aligned native buffer. For disks and
 * volumes, the factories check that the selection still matches the live device. They then lock
 * and dismount the affected volumes before handing out the handle. For existing files, a second
 * unbuffered read-only handle is kept so that reads see the medium rather than the cache. Seek
 * keeps both handles at the same offset. Dispose releases the buffer, refreshes the disk layout
 * where requested, and then closes every handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TotalDelete
{
    public sealed class NativeTarget : ITarget
    {
        private readonly SafeFileHandle handle;
        /// <summary>
        /// Optional second read-only handle used by Read. It is null when it could not be opened or
        /// after the fallback in Read.
        /// </summary>
        private SafeFileHandle verify;
        private readonly int bufferSize;
        /// <summary>
        /// Memory from VirtualAlloc, which is page-aligned, as unbuffered handles require. Every
        /// Write and Read copies through it, so count can never exceed bufferSize.
        /// </summary>
        private IntPtr aligned;
        /// <summary>
        /// Volume handles that hold locks for a whole-disk target. They stay open until Dispose so
        /// the volumes remain locked and dismounted.
        /// </summary>
        private readonly List<SafeFileHandle> locks;
        public long Size { get; private set; }
        /// <summary>
        /// Logical offset tracked alongside the native file pointers. It is used in error messages
        /// and to reposition the main handle when Read falls back.
        /// </summary>
        private long position;
        private bool refreshLayout;
        private bool grows;
        private bool dismounted;
        private bool firstVerify = true;
        public uint Links = 1;
        /// <summary>
        /// Becomes false once reads can no longer bypass the cache through the verify handle.
        /// </summary>
        public bool Unbuffered = true;
        public FileAttributes Attributes;

        private NativeTarget(SafeFileHandle h, List<SafeFileHandle> volumeLocks, long length, int block)
        {
            handle = h;
            locks = volumeLocks;
            Size = length;
            bufferSize = block;
            aligned = Native.VirtualAlloc(IntPtr.Zero, new UIntPtr((uint)block), 0x00003000U, 0x00000004U);
            if (aligned == IntPtr.Zero) throw Native.Error("Nelze alokovat vyrovnávací paměť");
        }

        /// <summary>
        /// Re-reads the disk by number and rejects it if its identity changed or the report path
        /// lives on it. Every volume on that disk is then locked and dismounted. Disk checks are
        /// repeated after that, because dismounting takes time during which the disk could change.
        /// </summary>
        public static NativeTarget WholeDisk(Disk selected, int block, string reportPath)
        {
            List<SafeFileHandle> devices = new List<SafeFileHandle>();
            SafeFileHandle disk = null;
            try
            {
                Disk current = Catalog.Current(selected.Number);
                Catalog.Allowed(current);
                if (current.Identity != selected.Identity) throw new IOException("Identita disku se změnila. Obnovte seznam.");
                if (Native.PathOnDisk(reportPath, current.Number)) throw new IOException("Protokol nesmí být na mazaném disku.");
                foreach (string mount in Native.Volumes())
                    if (Native.DiskNumbersOfVolume(mount).Contains(current.Number))
                    {
                        SafeFileHandle volume = Native.Open(mount, Native.Read | Native.Write, Native.Share, 0U);
                        devices.Add(volume);
                        // The volume handle is added to the list before locking, so the catch
                        // block closes it even when the lock fails.
                        Native.Lock(volume, "Svazek na disku je používán a nelze jej uzamknout (" + mount + ")");
                        Native.Control(volume, Native.DismountVolume, "Svazek nelze odpojit");
                    }
                Disk recheck = Catalog.Current(current.Number);
                Catalog.Allowed(recheck);
                if (recheck.Identity != current.Identity) throw new IOException("Identita disku se změnila.");
                disk = Native.Open(@"\\.\PhysicalDrive" + current.Number, Native.Read | Native.Write, Native.Share, Native.WriteThrough | Native.NoBuffer);
                long length = Native.Length(disk);
                // The block and the device length must both be whole multiples of the sector size.
                // For example, with 512-byte sectors, a 1 MiB block passes, while a device length
                // that isn't a multiple of 512 is rejected.
                if (length != current.Size || current.Sector == 0 || block % current.Sector != 0 || length % current.Sector != 0)
                    throw new IOException("Nesouhlasí velikost nebo zarovnání sektorů.");
                // refreshLayout makes Dispose ask the disk to re-read its properties after it has
                // been overwritten.
                return new NativeTarget(disk, devices, length, block) { refreshLayout = true };
            }
            catch
            {
                if (disk != null) disk.Dispose();
                foreach (SafeFileHandle item in devices) item.Dispose();
                throw;
            }
        }

        public static NativeTarget Volume(VolumeItem selected, int block, string reportPath)
        {
            SafeFileHandle volume = null;
            try
            {
                // An empty Root means the volume has no drive letter, so the drive-letter-to-GUID
                // check is skipped.
                if (selected.Root.Length > 0 && !string.Equals(Native.VolumeGuid(selected.Root), selected.Guid, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Jednotka " + selected.Root + " je teď jiný svazek. Obnovte seznam.");
                Catalog.VolumeAllowed(selected.Guid, reportPath);
                volume = Native.Open(selected.Device, Native.Read | Native.Write, Native.Share, Native.WriteThrough | Native.NoBuffer);
                List<uint> numbers = Native.DiskNumbers(volume);
                if (numbers.Count != 1) throw new IOException("Složené svazky nejsou podporované.");
                Disk disk = Catalog.Current(numbers[0]);
                if (disk.ReadOnly) throw new IOException("Disk je chráněn proti zápisu.");
                // Letterless volumes on a boot or system disk are refused. Lettered ones have
                // already passed VolumeAllowed.
                if (selected.Root.Length == 0 && (disk.IsBoot || disk.IsSystem)) throw new IOException("Skrytý oddíl systémového disku — přepis je blokován.");
                long length = Native.Length(volume);
                if (length != selected.Length || (int)numbers[0] != selected.DiskNumber) throw new IOException("Velikost nebo umístění svazku se změnily. Obnovte seznam.");
                if (disk.Sector == 0 || block % disk.Sector != 0 || length <= 0 || length % disk.Sector != 0) throw new IOException("Nepodporované zarovnání sektorů.");
                Native.Lock(volume, "Svazek je používán a nelze jej uzamknout. Zavřete programy a okna, které z něj čtou");
                Native.Control(volume, Native.DismountVolume, "Svazek nelze odpojit");
                int used;
                // Requests access to the full partition. The listed error codes are ignored, so
                // that devices rejecting this request can still be used.
                if (!Native.DeviceIoControl(volume, Native.ExtendedIO, IntPtr.Zero, 0, null, 0, out used, IntPtr.Zero))
                {
                    int code = Marshal.GetLastWin32Error();
                    if (code != 87 && code != 1 && code != 50) throw Native.Error("Nelze povolit přístup k celému oddílu");
                }
                // dismounted lets Flush tolerate certain errors from the dismounted volume.
                return new NativeTarget(volume, new List<SafeFileHandle>(), length, block) { dismounted = true };
            }
            catch
            {
                if (volume != null) volume.Dispose();
                throw;
            }
        }

        public string Trim() { return Native.Trim(handle, Size); }
        public string FirmwareErase() { return Native.FirmwareErase(handle); }

        public static NativeTarget ExistingFile(string path, int block)
        {
            path = Native.Long(path);
            // Sharing is limited to readers, so other processes cannot write while the file is
            // overwritten.
            SafeFileHandle handle = Native.Open(path, Native.Read | Native.Write, Native.ShareRead, Native.WriteThrough | Native.Sequential);
            NativeTarget result = null;
            try
            {
                Native.FileInfo info;
                if (!Native.GetFileInformationByHandle(handle, out info)) throw Native.Error("Nelze ověřit soubor");
                long length;
                if (!Native.GetFileSizeEx(handle, out length)) throw Native.Error("Nelze zjistit délku souboru");
                result = new NativeTarget(handle, new List<SafeFileHandle>(), length, block);
                result.Links = info.Links;
                result.Attributes = (FileAttributes)info.Attributes;
                // If the unbuffered read handle cannot be opened, reads use the main handle and
                // Unbuffered reports that.
                try { result.verify = Native.Open(path, Native.Read, Native.Share, Native.NoBuffer | Native.Sequential); }
                catch (IOException) { result.verify = null; result.Unbuffered = false; }
                return result;
            }
            catch
            {
                // Disposing result also closes handle and frees the buffer. Only when construction
                // failed is the handle closed alone.
                if (result != null) result.Dispose();
                else handle.Dispose();
                throw;
            }
        }

        public static ITarget TempFile(string path, int block)
        {
            // Created exclusively with no sharing and deleted on close. It starts at size 0, and
            // grows makes Write extend Size.
            SafeFileHandle h = Native.Open(Native.Long(path), Native.Read | Native.Write, 0U, Native.CreateNew, Native.WriteThrough | Native.NoBuffer | Native.DeleteOnClose);
            try { return new NativeTarget(h, new List<SafeFileHandle>(), 0, block) { grows = true }; }
            catch { h.Dispose(); throw; }
        }

        private static void Move(SafeFileHandle h, long p)
        {
            long moved;
            // Any failure, or a pointer that ends up somewhere other than p, is an error.
            if (!Native.SetFilePointerEx(h, p, out moved, 0) || moved != p) throw Native.Error("Posun pozice selhal");
        }

        public void Seek(long p)
        {
            // Both handles move together, so a later Read through verify starts where writes did.
            Move(handle, p);
            if (verify != null) Move(verify, p);
            position = p;
        }

        public void Write(byte[] buffer, int count)
        {
            // The data is copied into the aligned buffer first, because unbuffered handles need
            // aligned memory.
            if (count > bufferSize) throw new ArgumentOutOfRangeException("count");
            Marshal.Copy(buffer, 0, aligned, count);
            int done;
            if (!Native.WriteFile(handle, aligned, count, out done, IntPtr.Zero)) throw Native.Error("Chyba zápisu na pozici " + position);
            // A short write counts as a failure instead of being retried.
            if (done != count) throw new IOException("Neúplný zápis na pozici " + position + ".");
            position += count;
            if (grows && position > Size) Size = position;
        }

        public int Read(byte[] buffer, int count)
        {
            if (count > bufferSize) throw new ArgumentOutOfRangeException("count");
            int read;
            if (verify != null)
            {
                // Unbuffered reads need a sector-multiple length, so count is rounded up to 4096
                // and capped at bufferSize. For example, count 1000 reads 4096 bytes and count
                // 5000 reads 8192. Only count bytes are returned.
                int exact = Math.Min(bufferSize, (count + 4095) & ~4095);
                if (Native.ReadFile(verify, aligned, exact, out read, IntPtr.Zero))
                {
                    firstVerify = false;
                    read = Math.Min(read, count);
                    Marshal.Copy(aligned, buffer, 0, read);
                    position += read;
                    return read;
                }
                // Only the very first read may fall back, and only on that one error code. Later
                // failures are real read errors.
                if (!firstVerify || Marshal.GetLastWin32Error() != 87) throw Native.Error("Chyba čtení na pozici " + position);
                verify.Dispose();
                verify = null;
                Unbuffered = false;
                // The main handle's pointer may sit elsewhere after writing, so it is moved to the
                // tracked position before the buffered read.
                Move(handle, position);
            }
            if (!Native.ReadFile(handle, aligned, count, out read, IntPtr.Zero)) throw Native.Error("Chyba čtení na pozici " + position);
            Marshal.Copy(aligned, buffer, 0, read);
            position += read;
            return read;
        }

        public void Flush()
        {
            if (Native.FlushFileBuffers(handle)) return;
            int code = Marshal.GetLastWin32Error();
            // On a dismounted volume, the listed error codes from flushing are accepted as
            // success.
            if (dismounted && (code == 21 || code == 1 || code == 50))
                return;
            throw Native.Error("Dokončení zápisu selhalo");
        }

        public void Dispose()
        {
            if (aligned != IntPtr.Zero)
            {
                Native.VirtualFree(aligned, UIntPtr.Zero, 0x00008000U);
                aligned = IntPtr.Zero;
            }
            // This runs once, and only while the disk handle is still open.
            if (refreshLayout && !handle.IsClosed)
            {
                int used;
                Native.DeviceIoControl(handle, Native.UpdateProperties, IntPtr.Zero, 0, null, 0, out used, IntPtr.Zero);
                refreshLayout = false;
            }
            if (verify != null) verify.Dispose();
            handle.Dispose();
            // Volume handles close last, releasing the locks after the disk handle itself has
            // closed.
            foreach (SafeFileHandle item in locks) item.Dispose();
        }
    }
}
