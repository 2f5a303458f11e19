using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace TotalDelete
{
    /// <summary>
    /// One physical disk as the storage catalog reported it when the list was read.
    /// </summary>
    public sealed class Disk
    {
        public uint Number;
        public string Name = "";
        /// <summary>
        /// Serial number, name and size together. A disk at the same number with another identity
        /// is not the one the user picked.
        /// </summary>
        public string Identity = "";
        public long Size;
        public int Sector;
        public bool ReadOnly, IsBoot, IsSystem;
    }

    /// <summary>
    /// One volume. Guid is \\?\Volume{...}\ and Device is the same without the trailing backslash;
    /// Root is X:\ or empty, and DiskNumber is -1 unless the volume lies on exactly one disk.
    /// </summary>
    public sealed class VolumeItem
    {
        public string Guid = "", Device = "", Root = "", Label = "", FileSystem = "";
        public long Length, Free;
        public int DiskNumber = -1;
    }

    static class Catalog
    {
        /// <summary>
        /// Every disk of MSFT_Disk, ordered by number. The query names the class only; any
        /// choice among its instances is made here in code.
        /// </summary>
        public static List<Disk> Disks()
        {
            var list = new List<Disk>();
            using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_Disk"))
            using (ManagementObjectCollection found = searcher.Get())
                foreach (ManagementBaseObject item in found)
                {
                    string serial = Convert.ToString(item["SerialNumber"]).Trim();
                    var disk = new Disk
                    {
                        Number = Convert.ToUInt32(item["Number"]),
                        Name = Convert.ToString(item["FriendlyName"]).Trim(),
                        Size = Convert.ToInt64(item["Size"]),
                        Sector = Convert.ToInt32(item["LogicalSectorSize"]),
                        ReadOnly = Convert.ToBoolean(item["IsReadOnly"]),
                        IsBoot = Convert.ToBoolean(item["IsBoot"]),
                        IsSystem = Convert.ToBoolean(item["IsSystem"])
                    };
                    disk.Identity = serial + "|" + disk.Name + "|" + disk.Size;
                    list.Add(disk);
                }
            list.Sort((a, b) => a.Number.CompareTo(b.Number));
            return list;
        }

        /// <summary>
        /// Reads one disk afresh, so a disk pulled out or swapped since the list was shown is noticed.
        /// </summary>
        public static Disk Current(uint number)
        {
            foreach (Disk disk in Disks())
                if (disk.Number == number)
                    return disk;
            throw new IOException("Disk " + number + " už není připojen. Obnovte seznam.");
        }

        /// <summary>
        /// Throws for a disk that Windows starts from or runs on, and for one protected against writing.
        /// </summary>
        public static void Allowed(Disk disk)
        {
            if (disk.IsBoot || disk.IsSystem)
                throw new IOException("Disk " + disk.Number + " je systémový nebo spouštěcí — přepis je blokován.");
            if (disk.ReadOnly)
                throw new IOException("Disk " + disk.Number + " je chráněn proti zápisu.");
        }

        /// <summary>
        /// Every volume that answers; one that cannot be opened or measured is left out.
        /// </summary>
        public static List<VolumeItem> Volumes()
        {
            var list = new List<VolumeItem>();
            foreach (string device in Native.Volumes())
            {
                try
                {
                    string guid = device + @"\";
                    string label, fs;
                    Native.VolumeInformation(guid, out label, out fs);
                    long length;
                    using (var h = Native.Open(device, Native.Read, Native.Share, 0))
                        length = Native.Length(h);
                    List<uint> disks = Native.DiskNumbersOfVolume(device);
                    list.Add(new VolumeItem
                    {
                        Guid = guid, Device = device, Root = Native.MountPoint(guid), Label = label, FileSystem = fs,
                        Length = length, Free = Native.FreeBytes(guid), DiskNumber = disks.Count == 1 ? (int)disks[0] : -1
                    });
                }
                catch (IOException) { }
            }
            return list;
        }

        /// <summary>
        /// Throws when the volume holds the report of this run or Windows itself.
        /// </summary>
        public static void VolumeAllowed(string guid, string reportPath)
        {
            if (string.Equals(Native.VolumeGuidOfPath(reportPath), guid, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Protokol nesmí být na mazaném svazku.");
            if (string.Equals(Native.VolumeGuidOfPath(Environment.SystemDirectory), guid, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Na svazku je systém Windows — přepis je blokován.");
        }
    }
}
