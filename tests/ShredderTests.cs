/*
 * Shreds a real temporary tree and checks what is gone, what is spared and what `ShredResult`
 * counts. Each test first calls `StandInTests.Machine` so that `Shredder` sees a known volume
 * layout. The first test mixes ordinary files, a read-only file, a subfolder, an extra data
 * stream, a symbolic link, a hard link and a missing path in one call. The second test checks
 * three things on a volume whose file system is set to ReFS: cancellation, name logging and the
 * rejection of zero passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace TotalDelete.Tests
{
    /// <summary>The shredder on real files, through the kernel32 stand-in.</summary>
    public class ShredderTests
    {
        /// <summary>
        /// POSIX `symlink` and `link` return 0 on success, so the asserts on these calls stop the
        /// test early if a link could not be made.
        /// </summary>
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] static extern int link(string existing, string name);

        static string Folder(string parent, string name)
        {
            string folder = Path.Combine(parent, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Seeds with the size, so the same size always gives the same bytes; the later assert on
        /// `target.txt` relies on `Random(1234)` reproducing its content.
        /// </summary>
        static byte[] Random(int size)
        {
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            return data;
        }

        [Fact]
        public void AFolderGoesWholeWhileLinksOutsideAreSparedAndAMissingPathFails()
        {
            StandInTests.Machine();
            string top = Folder(Path.GetTempPath(), "td-shred-" + Guid.NewGuid().ToString("N"));
            string inside = Folder(top, "inside"), outside = Folder(top, "outside");
            // At 300000 bytes with a 65536-byte buffer, `a.bin` takes five chunks per pass, four
            // full and one partial.
            File.WriteAllBytes(Path.Combine(inside, "a.bin"), Random(300000));
            File.WriteAllBytes(Path.Combine(inside, "readonly.txt"), Random(5000));
            File.SetAttributes(Path.Combine(inside, "readonly.txt"), FileAttributes.ReadOnly);
            File.WriteAllBytes(Path.Combine(Folder(inside, "sub"), "b.bin"), Random(70000));
            File.WriteAllBytes(Path.Combine(inside, "streamed.txt"), Random(100));
            // The name uses the `file:stream:$DATA` form, and the run counts it as one stream of
            // 900 bytes.
            File.WriteAllBytes(Path.Combine(inside, "streamed.txt:secret:$DATA"), Random(900));
            File.WriteAllBytes(Path.Combine(outside, "target.txt"), Random(1234));
            Assert.Equal(0, symlink(Path.Combine(outside, "target.txt"), Path.Combine(inside, "link.txt")));
            File.WriteAllBytes(Path.Combine(outside, "hard.bin"), Random(8192));
            // `inside/hard.bin` shares its data with `outside/hard.bin`, so writing through the
            // inside name changes the outside file too.
            Assert.Equal(0, link(Path.Combine(outside, "hard.bin"), Path.Combine(inside, "hard.bin")));
            string missing = Path.Combine(top, "missing.bin");
            var stages = new List<ProgressInfo>();
            var log = new StringWriter();

            // The missing path comes first, so the run must carry on past a failed item and still
            // handle `inside`.
            ShredResult result = Shredder.Shred(new[] { missing, inside }, new Settings { Passes = 2, BufferBytes = 65536 }, CancellationToken.None, stages.Add, log);

            Assert.False(Directory.Exists(inside));
            // Both outside files keep their names, so the shredder removed only the entries inside
            // the tree and never followed `link.txt` to its target.
            Assert.Equal(new[] { "hard.bin", "target.txt" }, Directory.GetFiles(outside).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(Random(1234), File.ReadAllBytes(Path.Combine(outside, "target.txt")));
            // The shared data now reads as zeros, while the outside name survives; the bytes
            // written on the last pass are therefore zeros.
            Assert.True(File.ReadAllBytes(Path.Combine(outside, "hard.bin")).All(b => b == 0));
            // The five files are `a.bin`, `readonly.txt`, `b.bin`, `streamed.txt` and the hard
            // link; the two folders are `inside` and `sub`; the two links are the symlink and the
            // hard link.
            Assert.Equal(5, result.Files);
            Assert.Equal(2, result.Folders);
            Assert.Equal(2, result.Links);
            Assert.Equal(1, result.Streams);
            // The sum is 384192; the 1234 bytes of `target.txt` are left out because the symlink
            // is not followed.
            Assert.Equal(300000 + 5000 + 70000 + 100 + 900 + 8192, result.Bytes);
            Assert.Equal(0, result.ForeignFileSystem + result.NotInPlace + result.CacheVerified + result.CloudOnly);
            Assert.StartsWith(missing + ": ", Assert.Single(result.Failed));
            // Progress covers the whole run, and no name reaches the log without LogNames.
            Assert.Equal(1.0, stages.Last().Fraction, 3);
            // Sorting the fractions and comparing them with the original order proves they never
            // go down.
            Assert.True(stages.Select(p => p.Fraction).SequenceEqual(stages.Select(p => p.Fraction).OrderBy(f => f)));
            Assert.DoesNotContain("a.bin", log.ToString());
            // The four numbers in the summary line match `Files`, `Folders`, `Links` and `Streams`
            // above.
            Assert.Contains("souborů 5, složek 2, odkazů 2, datových proudů 1", log.ToString());
        }

        [Fact]
        public void AForeignFileSystemIsCountedAndCancellingLeavesTheFiles()
        {
            // Here the system volume reports ReFS, so the temp file counts as being on a foreign
            // file system.
            StandInTests.Machine("ReFS");
            string top = Folder(Path.GetTempPath(), "td-shred-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(top, "named.bin");
            File.WriteAllBytes(file, Random(4096));
            var cancel = new CancellationTokenSource();
            cancel.Cancel();
            // The token is cancelled before the call, so the run throws at once and the file must
            // still exist.
            Assert.Throws<OperationCanceledException>(() => Shredder.Shred(new[] { file }, new Settings(), cancel.Token, null, TextWriter.Null));
            Assert.True(File.Exists(file));

            var log = new StringWriter();
            // With `LogNames` set, the full path must appear in the log.
            ShredResult result = Shredder.Shred(new[] { file }, new Settings { LogNames = true }, CancellationToken.None, null, log);
            Assert.Equal(1, result.ForeignFileSystem);
            Assert.Equal(1, result.Files);
            Assert.False(File.Exists(file));
            Assert.Contains(file, log.ToString());
            // `Passes = 0` is rejected with `ArgumentException`.
            Assert.Throws<ArgumentException>(() => Shredder.Shred(new[] { top }, new Settings { Passes = 0 }, CancellationToken.None, null, TextWriter.Null));
        }
    }
}
