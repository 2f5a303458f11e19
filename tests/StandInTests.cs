/*
 * Writes a small machine description for each test and points `STANDIN_MACHINE` at it. It then
 * fills disk 1's image with seeded random bytes, so that any zeroing can be seen byte by byte. The
 * tests read the disk and volume catalog back and wipe a whole disk, then one volume. Afterwards
 * they compare the image to see which byte ranges changed. They also check the refusals: the
 * system disk, a report placed on the target, a changed identity and a wrong size. The last test
 * fills free space through temp files. Every test calls `Machine` first, because the environment
 * variable is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The stand-ins read one machine file for the whole process, named by an environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TotalDelete.Tests
{
    /// <summary>The first commit's disk and volume jobs, run through the kernel32 and WMI stand-ins.</summary>
    public class StandInTests
    {
        const int Mega = 1024 * 1024;

        /// <summary>A system disk 0 with C, and disk 1 with E at 1 MiB and a volume without a letter at 5 MiB.</summary>
        internal static string Machine(string systemFileSystem = "NTFS")
        {
            string folder = Path.Combine(Path.GetTempPath(), "td-machine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "machine.txt");
            // The assertions below show how each line is read: a disk gives its number, size,
            // sector size, flags, identity and name; a volume gives its letter or `-`, disk,
            // offset, length, file system and optional label.
            File.WriteAllLines(file, new[]
            {
                "disk 0 16M 512 boot,system SYS-1 System disk",
                "volume C 0 1M 15M " + systemFileSystem + " Windows",
                "disk 1 8M 512 - USB-7 USB stick",
                "volume E 1 1M 4M exFAT DATA",
                "volume - 1 5M 3M NTFS"
            });
            Environment.SetEnvironmentVariable("STANDIN_MACHINE", file);
            Catalog.Volumes(); // the kernel32 stand-in makes the images on its first call
            // The 8 MiB matches disk 1's size, and the fixed seed makes the image content
            // repeatable.
            byte[] random = new byte[8 * Mega];
            new Random(3).NextBytes(random);
            File.WriteAllBytes(Path.Combine(folder, "disk1.img"), random);
            return folder;
        }

        /// <summary>
        /// `Single` throws unless exactly one disk has that number.
        /// </summary>
        static Disk DiskNumber(uint number) { return Catalog.Disks().Single(d => d.Number == number); }

        [Fact]
        public void CatalogListsTheDisksAndTheirVolumes()
        {
            Machine();
            List<Disk> disks = Catalog.Disks();
            Assert.Equal(new uint[] { 0, 1 }, disks.Select(d => d.Number));
            Assert.True(disks[0].IsSystem && disks[0].IsBoot && !disks[1].IsSystem);
            Assert.Equal(8L * Mega, disks[1].Size);
            Assert.Equal(512, disks[1].Sector);
            Assert.Equal("USB stick", disks[1].Name);
            Assert.NotEqual(disks[0].Identity, disks[1].Identity);

            List<VolumeItem> volumes = Catalog.Volumes();
            // The volume with `-` for a letter comes back with an empty root.
            Assert.Equal(new[] { @"C:\", @"E:\", "" }, volumes.Select(v => v.Root));
            Assert.Equal(new[] { 0, 1, 1 }, volumes.Select(v => v.DiskNumber));
            Assert.Equal(new[] { 15L * Mega, 4L * Mega, 3L * Mega }, volumes.Select(v => v.Length));
            VolumeItem e = volumes[1];
            Assert.Equal("DATA", e.Label);
            Assert.Equal("exFAT", e.FileSystem);
            // `Device` is the GUID path without its trailing backslash.
            Assert.Equal(e.Guid.TrimEnd('\\'), e.Device);
            Assert.StartsWith(@"\\?\Volume{", e.Guid);

            // Disk 7 is not in the catalog, so the call throws `IOException`.
            Assert.Throws<IOException>(() => Catalog.Current(7));
        }

        [Fact]
        public void WholeDiskTurnsTheImageIntoZerosAndRefusesTheSystemDiskAndTheReportsDisk()
        {
            string folder = Machine();
            string report = Path.Combine(folder, "report.log");
            // The report lies in the temp folder, not on disk 1, so this target is accepted.
            using (NativeTarget target = NativeTarget.WholeDisk(DiskNumber(1), Mega, report))
            {
                WipeResult result = Engine.Overwrite(target, new Settings { BufferBytes = Mega }, CancellationToken.None, null, TextWriter.Null);
                Assert.Equal("VERIFIED_LOGICAL_ZERO", result.Scope);
                Assert.Equal("odeslán", target.Trim());
            }
            // The image is checked after `using` has disposed the target, and every byte of it
            // must now be zero.
            Assert.True(File.ReadAllBytes(Path.Combine(folder, "disk1.img")).All(b => b == 0));

            Assert.Contains("systémový", Assert.Throws<IOException>(() => NativeTarget.WholeDisk(DiskNumber(0), Mega, report)).Message);
            // A report path on `E:` lies on disk 1 itself, so the disk is refused.
            Assert.Contains("Protokol", Assert.Throws<IOException>(() => NativeTarget.WholeDisk(DiskNumber(1), Mega, @"E:\report.log")).Message);
            Disk changed = DiskNumber(1);
            // Changing the identity makes it differ from the catalog's current entry for disk 1,
            // so the target refuses the disk.
            changed.Identity += "x";
            Assert.Contains("Identita", Assert.Throws<IOException>(() => NativeTarget.WholeDisk(changed, Mega, report)).Message);
        }

        [Fact]
        public void VolumeZeroesItsRangeOnlyAndRefusesTheVolumeHoldingTheReport()
        {
            string folder = Machine();
            byte[] before = File.ReadAllBytes(Path.Combine(folder, "disk1.img"));
            VolumeItem e = Catalog.Volumes().Single(v => v.Root == @"E:\");
            using (NativeTarget target = NativeTarget.Volume(e, Mega, Path.Combine(folder, "report.log")))
                Engine.Overwrite(target, new Settings { Passes = 2, BufferBytes = Mega }, CancellationToken.None, null, TextWriter.Null);
            byte[] after = File.ReadAllBytes(Path.Combine(folder, "disk1.img"));
            // Only the range from 1 MiB to 5 MiB, which is E's offset and length, is zeroed; the
            // first MiB and everything from 5 MiB on must stay as before.
            Assert.True(after.Skip(Mega).Take(4 * Mega).All(b => b == 0));
            Assert.Equal(before.Take(Mega), after.Take(Mega));
            Assert.Equal(before.Skip(5 * Mega), after.Skip(5 * Mega));

            Assert.Contains("Protokol", Assert.Throws<IOException>(() => NativeTarget.Volume(e, Mega, @"E:\report.log")).Message);
            VolumeItem c = Catalog.Volumes().Single(v => v.Root == @"C:\");
            // C sits on the system disk, so it is refused as well.
            Assert.Throws<IOException>(() => NativeTarget.Volume(c, Mega, @"E:\report.log"));
            VolumeItem hidden = Catalog.Volumes().Single(v => v.Root == "");
            // A length one byte short of the catalog's value makes the target refuse the volume.
            hidden.Length--;
            Assert.Contains("Velikost", Assert.Throws<IOException>(() => NativeTarget.Volume(hidden, Mega, Path.Combine(folder, "report.log"))).Message);
        }

        [Fact]
        public void FillThroughNativeTempFilesVerifiesAndRemovesItsFolder()
        {
            Machine();
            string root = Path.Combine(Path.GetTempPath(), "td-fill-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            long written = 0;
            var log = new StringWriter();
            // The free-space callback returns 1 MiB minus what phase 0 has written so far, so free
            // space reaches zero after exactly 1 MiB.
            WipeResult result = Engine.Fill(root, new Settings { Passes = 3, BufferBytes = 65536, ReserveBytes = 0 }, CancellationToken.None,
                p => { if (p.Phase == 0) written = p.Completed; }, log, () => 1024 * 1024 - written, 300000, p => NativeTarget.TempFile(p, 65536));
            // With `ReserveBytes` at 0, the fill writes the whole 1 MiB, which is 1048576 bytes.
            Assert.Equal(1024 * 1024, result.Bytes);
            Assert.Contains("Fáze 3 dokončena", log.ToString());
            // With 300000 bytes per file, 1048576 bytes need four files, the last one holding
            // 148576 bytes.
            Assert.Contains("B v 4 souborech", log.ToString());
            // The temp files are removed, so `root` must end up empty.
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }
    }
}
