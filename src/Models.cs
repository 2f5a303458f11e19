/*
 * Holds the plain data types used to configure a wipe and report on it. Settings carries the
 * user's choices and checks their ranges. StreamTarget exposes a FileStream through the ITarget
 * seek/read/write/flush calls. ProgressInfo and WipeResult carry status and totals back to the
 * caller.
 */
using System;
using System.IO;

namespace TotalDelete {
public sealed class Settings {
    public int Passes=1;
    public long ReserveBytes=256L*1024*1024;
    public int BufferBytes=4*1024*1024;
    public bool ContinueOnError;
    public bool WipeMft=false;
    public bool SecondRound;
    public bool Trim;
    public bool FirmwareErase=false;
    public bool LogNames;
    /// <summary>
    /// Throws ArgumentException with a user-facing message on the first rule that fails. Passes
    /// must be 1–7. BufferBytes must be a multiple of 4096 between 4 KiB and 16 MiB, so the 4 MiB
    /// default passes. ReserveBytes may be zero but not negative.
    /// </summary>
    public void Validate() {
        if(Passes<1||Passes>7) throw new ArgumentException(
            "Počet průchodů musí být 1–7.");
        if(BufferBytes<4096||BufferBytes>16777216||
            BufferBytes%4096!=0)
            throw new ArgumentException("Neplatná velikost bloku.");
        if(ReserveBytes<0) throw new ArgumentException("Neplatná rezerva.");
    }
}
public sealed class StreamTarget : ITarget, IDisposable {
    readonly FileStream stream;
    public long Size { get { return stream.Length; } }
    public StreamTarget(FileStream value) { stream=value; }
    public void Seek(long p) { stream.Position=p; }
    public void Write(byte[] b,int n) { stream.Write(b,0,n); }
    public int Read(byte[] b,int n) { return stream.Read(b,0,n); }
    /// <summary>
    /// Flush(true) asks FileStream to push its data through to the disk, not only to clear its own
    /// buffer.
    /// </summary>
    public void Flush() { stream.Flush(true); }
    public void Dispose() { stream.Dispose(); }
}
public sealed class ProgressInfo {
    public string Stage;
    public long Completed,Total;
    public int Phase,Phases;
    /// <summary>
    /// Phase counts the phases already finished, and Completed/Total adds the progress of the
    /// current one. With Phase 1 of 4 and Completed 50 of 100, Fraction is (1+0.5)/4 = 0.375. It
    /// returns 0 when Phases is 0.
    /// </summary>
    public double Fraction { get {
        return Phases>0?(Phase+(Total>0?(double)Completed/Total:0))/Phases:0; } }
    /// <summary>
    /// Assumes every phase has the same Total. In the example above, Work is 1·100+50 = 150 out of
    /// WorkTotal 400.
    /// </summary>
    public long Work { get { return (long)Phase*Total+Completed; } }
    public long WorkTotal { get { return (long)Phases*Total; } }
}
public sealed class WipeResult {
    public long Bytes;
    public long InitialBudget;
    public long FailedBytes;
    public string Scope;
}
}
