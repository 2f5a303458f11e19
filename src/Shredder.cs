using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TotalDelete
{
    /// <summary>
    /// Erases files and folders in place: every file's data and named streams are overwritten and
    /// verified through Engine.Overwrite, then the file is renamed, given an old timestamp and
    /// deleted, so neither its data nor its name and times stay in the folder entry.
    /// </summary>
    public static class Shredder
    {
        /// <summary>
        /// Recall on data access (0x400000), recall on open (0x40000) and offline (0x1000) mark a
        /// file whose data lies in the cloud, not on this disk.
        /// </summary>
        const FileAttributes CloudAttributes = (FileAttributes)0x400000 | (FileAttributes)0x40000 | FileAttributes.Offline;
        const FileAttributes Clearable = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;
        /// <summary>A date no file of this run can have had: 1. 1. 1980, the first one FAT can hold.</summary>
        static readonly DateTime OldTime = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        sealed class Run
        {
            public Settings Options;
            public CancellationToken Cancel;
            public Action<ProgressInfo> Progress;
            public TextWriter Log;
            public ShredResult Result = new ShredResult();
            public long TotalWork, DoneWork;
            public int TotalFiles, FileNumber;
        }

        /// <summary>
        /// One item that fails goes into Failed as "path: message" and the run goes on; only
        /// cancellation ends it early.
        /// </summary>
        public static ShredResult Shred(IEnumerable<string> paths, Settings options, CancellationToken cancel, Action<ProgressInfo> progress, TextWriter log)
        {
            options.Validate();
            Run run = new Run { Options = options, Cancel = cancel, Progress = progress, Log = log };
            List<string> items = new List<string>(paths);
            // Every byte is written Passes times and read once, so a 10 MB file with 2 passes is
            // 30 MB of work. Measuring first lets the bar cover the whole run.
            long bytes = 0;
            foreach (string path in items) bytes += Measure(path, run);
            run.TotalWork = bytes * (options.Passes + 1);
            foreach (string path in items) Item(path, run);
            ShredResult r = run.Result;
            log.WriteLine("Skartace: souborů {0}, složek {1}, odkazů {2}, datových proudů {3}, přepsáno {4} B; jen v cloudu {5}, " +
                "přepis nemusel zasáhnout původní místo {6}, ověřeno přes mezipaměť {7}, jiný souborový systém {8}, selhalo {9}.",
                r.Files, r.Folders, r.Links, r.Streams, r.Bytes, r.CloudOnly, r.NotInPlace, r.CacheVerified, r.ForeignFileSystem, r.Failed.Count);
            log.Flush();
            return r;
        }

        /// <summary>Bytes and files below one item, without following links; an unreadable item counts nothing.</summary>
        static long Measure(string path, Run run)
        {
            FileAttributes a;
            if (!Native.TryAttributes(path, out a) || (a & FileAttributes.ReparsePoint) != 0) return 0;
            if ((a & FileAttributes.Directory) == 0)
            {
                run.TotalFiles++;
                try { return Native.FileSize(path); }
                catch (IOException) { return 0; }
            }
            long bytes = 0;
            try { foreach (KeyValuePair<string, long> entry in Native.Entries(path)) bytes += Measure(Path.Combine(path, entry.Key), run); }
            catch (IOException) { }
            return bytes;
        }

        static void Item(string path, Run run)
        {
            run.Cancel.ThrowIfCancellationRequested();
            try
            {
                FileAttributes a = Native.Attributes(path);
                uint tag = (a & FileAttributes.ReparsePoint) != 0 ? Native.ReparseTag(path) : 0;
                // A cloud tag alone leaves the data on this disk; only the recall and offline
                // attributes say that it lies in the cloud.
                bool cloudTag = (tag & 0xFFFF0FFF) == 0x9000001A, cloud = (a & CloudAttributes) != 0;
                bool folder = (a & FileAttributes.Directory) != 0;
                if (tag != 0 && !cloudTag && !cloud)
                {
                    // A symbolic link or junction goes itself; what it points at stays untouched.
                    if (folder) Native.DeleteDirectory(path);
                    else Native.DeleteFile(path);
                    run.Result.Links++;
                }
                else if (folder) ShredFolder(path, run);
                else if (cloud)
                {
                    // Opening the file would download its data only to overwrite it here.
                    Clear(path, a);
                    Native.DeleteFile(path);
                    run.Result.CloudOnly++;
                }
                else ShredFile(path, a, run);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                run.Result.Failed.Add(path + ": " + ex.Message);
                run.Log.WriteLine("Nelze vymazat {0}: {1}", run.Options.LogNames ? path : "položku", ex.Message);
                run.Log.Flush();
            }
        }

        static void Clear(string path, FileAttributes a)
        {
            if ((a & Clearable) == 0) return;
            FileAttributes rest = a & ~Clearable;
            Native.SetAttributes(path, rest == 0 ? FileAttributes.Normal : rest);
        }

        /// <summary>A folder goes only once all it held is gone; a failure inside leaves it in place.</summary>
        static void ShredFolder(string path, Run run)
        {
            int failed = run.Result.Failed.Count;
            foreach (KeyValuePair<string, long> entry in Native.Entries(path)) Item(Path.Combine(path, entry.Key), run);
            if (run.Result.Failed.Count > failed) return;
            Clear(path, Native.Attributes(path));
            Native.DeleteDirectory(Hide(path));
            run.Result.Folders++;
        }

        /// <summary>Renames the item in its folder to a random name and gives it the old timestamp.</summary>
        static string Hide(string path)
        {
            string hidden = Path.Combine(Path.GetDirectoryName(path.TrimEnd('\\', '/')), Path.GetRandomFileName());
            Native.Move(path, hidden);
            Native.SetTimes(hidden, OldTime);
            return hidden;
        }

        static void ShredFile(string path, FileAttributes a, Run run)
        {
            Clear(path, a);
            ShredResult result = run.Result;
            string label, fs;
            if (Native.VolumeInformation(Path.GetPathRoot(Path.GetFullPath(path)), out label, out fs) &&
                fs != "NTFS" && fs != "FAT" && fs != "FAT32" && fs != "exFAT")
                result.ForeignFileSystem++;
            // The data of a compressed, sparse or encrypted file may be written elsewhere than it lay.
            if ((a & (FileAttributes.Compressed | FileAttributes.SparseFile | FileAttributes.Encrypted)) != 0) result.NotInPlace++;
            run.FileNumber++;
            string stage = "Skartace " + (run.Options.LogNames ? path : "souboru " + run.FileNumber + "/" + run.TotalFiles);
            if (run.Options.LogNames) { run.Log.WriteLine("Soubor: " + path); run.Log.Flush(); }
            long before = run.DoneWork;
            Action<ProgressInfo> progress = run.Progress == null ? null : new Action<ProgressInfo>(p =>
                run.Progress(new ProgressInfo { Stage = stage, Completed = Math.Min(before + p.Work, run.TotalWork), Total = run.TotalWork, Phase = 0, Phases = 1 }));
            using (NativeTarget target = NativeTarget.ExistingFile(path, run.Options.BufferBytes))
            {
                WipeResult wiped = Engine.Overwrite(target, run.Options, run.Cancel, progress, run.Log);
                if (wiped.FailedBytes > 0) throw new IOException("Nepřepsáno nebo neověřeno " + wiped.FailedBytes + " B.");
                // Every hard link names the same data, so all of them now read the overwrite.
                if (target.Links > 1) result.Links++;
                if (!target.Unbuffered) result.CacheVerified++;
                result.Bytes += wiped.Bytes;
                run.DoneWork += wiped.Bytes * (run.Options.Passes + 1);
            }
            foreach (string stream in Native.Streams(path))
                using (NativeTarget target = NativeTarget.ExistingFile(path + stream, run.Options.BufferBytes))
                {
                    WipeResult wiped = Engine.Overwrite(target, run.Options, run.Cancel, null, run.Log);
                    if (wiped.FailedBytes > 0) throw new IOException("Datový proud nepřepsán: " + wiped.FailedBytes + " B.");
                    result.Streams++;
                    result.Bytes += wiped.Bytes;
                }
            Native.DeleteFile(Hide(path));
            result.Files++;
        }
    }
}
