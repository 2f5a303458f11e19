/*
 * xUnit tests for the wiping engine, the settings rules, the progress fraction and the PDF
 * certificate layout. File tests work in a fresh folder under the temp path. Error handling is
 * tested with Flaky, an in-memory target that throws on any access that overlaps a chosen byte
 * range. The free-space fill gets its "available" figure from a callback, which the progress
 * reports drive down as data is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace TotalDelete.Tests
{
    public class EngineTests
    {
        static string TempFolder()
        {
            // The GUID in the name makes each folder unique, so the tests cannot see each other's
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "td-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A target over memory that refuses every write or read touching [badFrom, badTo).</summary>
        sealed class Flaky : ITarget
        {
            public readonly byte[] Data;
            readonly long badFrom, badTo;
            long position;
            /// <summary>
            /// Random bytes from a fixed seed make any wipe to zeros visible, and every run starts
            /// from the same data.
            /// </summary>
            public Flaky(int size, long from, long to) { Data = new byte[size]; badFrom = from; badTo = to; new Random(1).NextBytes(Data); }
            public long Size { get { return Data.Length; } }
            public void Seek(long p) { position = p; }
            /// <summary>
            /// Throws when [position, position+count) overlaps [badFrom, badTo). For example,
            /// position 65536 with count 65536 overlaps 70000..80000, while an empty range like
            /// 0..0 never fails.
            /// </summary>
            void Check(int count) { if (position < badTo && position + count > badFrom) throw new IOException("vadný sektor"); }
            /// <summary>
            /// Write and Read both advance the position, as a stream would.
            /// </summary>
            public void Write(byte[] b, int n) { Check(n); Array.Copy(b, 0, Data, position, n); position += n; }
            public int Read(byte[] b, int n) { Check(n); Array.Copy(Data, position, b, 0, n); position += n; return n; }
            public void Flush() { }
            public void Dispose() { }
        }

        [Fact]
        public void OverwriteTurnsAFileIntoVerifiedZeros()
        {
            string path = Path.Combine(TempFolder(), "target.bin");
            // 300000 is not a multiple of the 65536 buffer (4 × 65536 + 37856), so the last piece
            // written is a short one.
            byte[] random = new byte[300000];
            new Random(7).NextBytes(random);
            File.WriteAllBytes(path, random);
            var stages = new List<ProgressInfo>();
            var log = new StringWriter();
            WipeResult result;
            using (var target = new StreamTarget(new FileStream(path, FileMode.Open, FileAccess.ReadWrite)))
                result = Engine.Overwrite(target, new Settings { Passes = 2, BufferBytes = 65536 }, CancellationToken.None, stages.Add, log);
            Assert.True(File.ReadAllBytes(path).All(b => b == 0));
            Assert.Equal(300000, result.Bytes);
            Assert.Equal(0, result.FailedBytes);
            Assert.Equal("VERIFIED_LOGICAL_ZERO", result.Scope);
            Assert.Equal("Ověřování nul", stages.Last().Stage);
            Assert.Equal(1.0, stages.Last().Fraction, 6);
            Assert.Contains("Fáze 3 dokončena", log.ToString());
        }

        [Fact]
        public void BadBlocksAreCountedOnlyWhenContinuingIsAllowed()
        {
            // 64 KiB pieces: the bad range 70000..80000 lies in the second piece of the first block.
            var flaky = new Flaky(512 * 1024, 70000, 80000);
            var log = new StringWriter();
            // Even with a 256 KiB buffer, the failure costs only the one 64 KiB piece from 65536
            // to 131072, which is exactly the FailedBytes expected.
            WipeResult result = Engine.Overwrite(flaky, new Settings { BufferBytes = 256 * 1024, ContinueOnError = true }, CancellationToken.None, null, log);
            Assert.Equal(65536, result.FailedBytes);
            Assert.Equal("INCOMPLETE_BAD_BLOCKS", result.Scope);
            // Everything after the bad piece must be zero, which shows that the overwrite carried
            // on past it.
            Assert.True(flaky.Data.Skip(131072).All(b => b == 0));
            Assert.Contains("Vadný úsek 65536+65536", log.ToString());

            // Without ContinueOnError, the same bad range makes the IOException leave Overwrite.
            Assert.Throws<IOException>(() => Engine.Overwrite(new Flaky(512 * 1024, 70000, 80000), new Settings { BufferBytes = 256 * 1024 }, CancellationToken.None, null, TextWriter.Null));
        }

        [Fact]
        public void CancellationStopsTheOverwrite()
        {
            var cancel = new CancellationTokenSource();
            cancel.Cancel();
            // The token is cancelled before the call, and the empty bad range means only
            // cancellation can stop the run.
            Assert.Throws<OperationCanceledException>(() => Engine.Overwrite(new Flaky(8192, 0, 0), new Settings(), cancel.Token, null, TextWriter.Null));
        }

        [Fact]
        public void FillWritesAboveTheReserveThenRemovesItsFolder()
        {
            string root = TempFolder();
            long written = 0;
            // The volume has 3 MiB free; every write through the progress report uses some of it.
            Func<long> available = () => 3 * 1024 * 1024 - written;
            var log = new StringWriter();
            // With 3 MiB free and a 1 MiB reserve, the budget is 2 MiB. Phase 0 reports shrink the
            // free figure as data is written, and the fill stops at that budget.
            WipeResult result = Engine.Fill(root, new Settings { Passes = 2, BufferBytes = 262144, ReserveBytes = 1024 * 1024 }, CancellationToken.None,
                p => { if (p.Phase == 0) written = p.Completed; }, log, available, 1 << 30, null);
            Assert.Equal(2 * 1024 * 1024, result.Bytes);
            Assert.Equal(2 * 1024 * 1024, result.InitialBudget);
            Assert.Equal("VERIFIED_ALLOCATED_FREE_SPACE", result.Scope);
            Assert.Empty(Directory.GetFileSystemEntries(root));
            Assert.Contains("Úklid dočasných souborů: OK.", log.ToString());

            // By now the callback reports only 1 MiB free, far below the 1 GiB reserve, so Fill
            // must refuse with an IOException.
            Assert.Throws<IOException>(() => Engine.Fill(root, new Settings { ReserveBytes = 1 << 30 }, CancellationToken.None, null, TextWriter.Null, available, 1 << 30, null));
        }

        /// <summary>
        /// Passes outside 1 to 7, a block above 16 MiB or one not a multiple of 4 KiB, and a
        /// negative reserve must fail with a message containing the given word. The last row is the
        /// largest accepted combination.
        /// </summary>
        [Theory]
        [InlineData(0, 4096, 0, "Počet průchodů")]
        [InlineData(8, 4096, 0, "Počet průchodů")]
        [InlineData(7, 4096 * 4097, 0, "bloku")]
        [InlineData(1, 6000, 0, "bloku")]
        [InlineData(1, 4096, -1, "rezerva")]
        [InlineData(7, 16777216, 0, null)]
        public void SettingsRules(int passes, int block, long reserve, string message)
        {
            var settings = new Settings { Passes = passes, BufferBytes = block, ReserveBytes = reserve };
            if (message == null) { settings.Validate(); return; }
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => settings.Validate()).Message);
        }

        [Fact]
        public void FractionCountsPhasesAndSurvivesZeros()
        {
            // Fraction is (Phase + Completed/Total) / Phases: (1 + 50/200) / 3 = 1.25/3. A Total
            // of 0 counts as nothing done in the phase, giving 1/3. A Phases of 0 gives 0 instead
            // of dividing by zero.
            Assert.Equal(1.25 / 3, new ProgressInfo { Phase = 1, Phases = 3, Completed = 50, Total = 200 }.Fraction, 9);
            Assert.Equal(1.0 / 3, new ProgressInfo { Phase = 1, Phases = 3, Total = 0 }.Fraction, 9);
            Assert.Equal(0, new ProgressInfo { Phase = 1, Phases = 0, Completed = 5, Total = 5 }.Fraction);
        }

        [Fact]
        public void CertificateIsAPdfWhoseXrefPointsAtItsObjects()
        {
            string path = Path.Combine(TempFolder(), "protokol.pdf");
            var data = new CertificateData { Mode = "Přepis celého disku", Method = "1 průchod", Started = DateTime.Now.AddMinutes(-3), Finished = DateTime.Now, Success = true, Version = "1.0.0", Report = "/tmp/x.log" };
            data.Target.Add("Disk 1");
            Certificate.SavePdf(path, data);
            byte[] pdf = File.ReadAllBytes(path);
            // ISO-8859-1 maps every byte to exactly one char, so string positions equal byte
            // offsets in the file.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            Assert.StartsWith("%PDF-1.4", text);
            Assert.EndsWith("%%EOF\n", text);
            // Takes the line after the last "startxref"; the 10 skips the keyword and its newline.
            int startxref = int.Parse(text.Substring(text.LastIndexOf("startxref\n") + 10).Split('\n')[0]);
            string[] xref = text.Substring(startxref).Split('\n');
            Assert.Equal("xref", xref[0]);
            for (int i = 1; i <= 6; i++)
                Assert.StartsWith(i + " 0 obj", text.Substring(int.Parse(xref[2 + i].Substring(0, 10))));
            // The 19 is the length of "/DCTDecode /Length ", so the number that follows is the
            // length of the image stream.
            int image = text.IndexOf("/DCTDecode /Length ");
            int length = int.Parse(text.Substring(image + 19).Split(' ')[0]);
            // Adding 7 steps past "stream\n" to the first data byte.
            int stream = text.IndexOf("stream\n", image) + 7;
            // A JPEG stream must begin with the FF D8 start-of-image marker.
            Assert.Equal(0xFF, pdf[stream]);
            Assert.Equal(0xD8, pdf[stream + 1]);
            // The declared length must end exactly where "\nendstream" begins.
            Assert.Equal("\nendstream", text.Substring(stream + length, 10));
        }
    }
}
