/*
 * Securely erases data in two ways: Overwrite rewrites a whole ITarget, and FreeSpace/Fill fill a
 * volume's free space with temporary files and then rewrite those files. Both run a set number of
 * write passes, with random data on all but the last and zeros on the last, followed by a
 * read-back pass that requires every byte to be zero. That gives Passes+1 phases, which are
 * reported through Update and the log. On NTFS, Fill can first create many tiny files to occupy
 * free MFT records. Fill always disposes its temporary files and deletes its folder, even when it
 * fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
namespace TotalDelete {
 public static class Engine{
  /// <summary>
  /// Fill writes and the fill budget are rounded down to multiples of this size.
  /// </summary>
  const int Align=4096;
  /// <summary>
  /// Chunk size used to retry a failed buffer piece by piece.
  /// </summary>
  const int Small=64*1024;
  /// <summary>
  /// Number of consecutive failed buffers after which Overwrite gives up on the device.
  /// </summary>
  const int MaxStreak=32;
  /// <summary>
  /// Fill stops waiting for freed space after this many settle rounds in a row that add no bytes.
  /// </summary>
  public static int SettleRounds=4;
  static void Update(Action<ProgressInfo> progress,string stage,long done,long total,int phase,int phases){
   if(progress!=null)progress(new ProgressInfo{Stage=stage,Completed=done,Total=total,Phase=phase,Phases=phases});
  }
  /// <summary>
  /// Reads count bytes from the current position. A short read or any nonzero byte throws, and
  /// offset+i names the failing byte.
  /// </summary>
  static void ReadZeros(ITarget target,byte[] buffer,int count,long offset){
   var read=target.Read(buffer,count);
   if(read!=count)throw new IOException("Neúplné čtení na pozici "+offset+".");
   for(int i=0;i<count;i++)if(buffer[i]!=0)throw new IOException("Ověření nul selhalo na bajtu "+(offset+i)+".");
  }
  /// <summary>
  /// Compares the exception's HRESULT with the two values that Fill treats as a full disk rather
  /// than a failure.
  /// </summary>
  public static bool IsDiskFull(Exception ex){
   int hr=Marshal.GetHRForException(ex);
   return hr==unchecked((int)0x80070070)||hr==unchecked((int)0x80070027);
  }
  /// <summary>
  /// Phase indexes 0..Passes-1 write and phase Passes verifies. With Passes=1, phase 0 writes zeros
  /// and phase 1 checks them.
  /// </summary>
  public static WipeResult Overwrite(ITarget target,Settings options,CancellationToken cancel,Action<ProgressInfo> progress,TextWriter log){
   options.Validate();
   long size=target.Size;
   byte[] buffer=new byte[options.BufferBytes];
   // The small buffer is only needed by the piece-by-piece retry path, which runs only with
   // ContinueOnError.
   byte[] small=options.ContinueOnError?new byte[Small]:null;
   // Maps the absolute offset of each bad piece to its length. A piece that fails in several
   // passes is counted once.
   var failed=new System.Collections.Generic.Dictionary<long,int>();
   using(var random=RandomNumberGenerator.Create()){
    for(int pass=0;pass<=options.Passes;pass++){
     cancel.ThrowIfCancellationRequested();
     bool verify=pass==options.Passes;
     target.Seek(0);
     long doneBytes=0;
     int streak=0;
     while(doneBytes<size){
      cancel.ThrowIfCancellationRequested();
      // The last chunk may be short: a 10 MiB target with a 4 MiB buffer is handled as 4, 4 and 2
      // MiB.
      int count=(int)Math.Min(buffer.Length,size-doneBytes);
      if(!verify){
       // During verify the buffer is not filled, because ReadZeros reads into it.
       if(pass==options.Passes-1)Array.Clear(buffer,0,buffer.Length);else random.GetBytes(buffer);
      }
      try{
       if(verify)ReadZeros(target,buffer,count,doneBytes);else target.Write(buffer,count);
       streak=0;
      }catch(IOException ex){
       if(!options.ContinueOnError)throw;
       // The streak is reset only when a whole buffer succeeds. Buffers rescued by piece retries
       // still count toward the 32.
       if(++streak>=MaxStreak)throw new IOException("Příliš mnoho chyb po sobě; zařízení zřejmě neodpovídá.",ex);
       for(int off=0;off<count;off+=Small){
        cancel.ThrowIfCancellationRequested();
        int sub=Math.Min(Small,count-off);
        try{
         // Each piece seeks explicitly, because the failed call leaves the stream position
         // unknown.
         target.Seek(doneBytes+off);
         // Target.Write takes data from index 0, so the slice is copied into the small buffer
         // first.
         if(verify)ReadZeros(target,small,sub,doneBytes+off);else{Buffer.BlockCopy(buffer,off,small,0,sub);target.Write(small,sub);}
        }catch(IOException inner){
         // All bad pieces are counted, but only the first 200 are logged.
         if(!failed.ContainsKey(doneBytes+off)){failed[doneBytes+off]=sub;if(failed.Count<=200){log.WriteLine("Vadný úsek {0}+{1}: {2}",doneBytes+off,sub,inner.Message);log.Flush();}}
        }
       }
       // Skips past the whole buffer so the loop continues after the damaged region.
       target.Seek(doneBytes+count);
      }
      doneBytes+=count;
      Update(progress,verify?"Ověřování nul":"Zápis "+(pass+1)+"/"+options.Passes,doneBytes,size,pass,options.Passes+1);
     }
     // Flushing after each write pass makes the data reach the target before the next pass or the
     // verify reads it.
     if(!verify)target.Flush();
     log.WriteLine("Fáze "+(pass+1)+" dokončena; rozsah "+size+" bajtů.");log.Flush();
    }
   }
   long failedTotal=0;foreach(int v in failed.Values)failedTotal+=v;
   if(failedTotal>0){log.WriteLine("Nepřepsáno nebo neověřeno: {0} B v {1} úsecích.",failedTotal,failed.Count);log.Flush();}
   // The result is reported as a verified logical zero only when no piece failed.
   return new WipeResult{Bytes=size,InitialBudget=size,FailedBytes=failedTotal,Scope=failedTotal==0?"VERIFIED_LOGICAL_ZERO":"INCOMPLETE_BAD_BLOCKS"};
  }
  /// <summary>
  /// Returns 0 when free space is at or below the reserve or nothing remains. Otherwise it returns
  /// the smallest of the block, the remaining amount and the free space above the reserve.
  /// </summary>
  public static long NextFill(long available,long reserve,long remaining,int block){
   if(available<=reserve||remaining<=0)return 0;
   return Math.Min(block,Math.Min(remaining,available-reserve));
  }
  static int AlignedFill(long available,long reserve,long remaining,int block){
   long next=NextFill(available,reserve,remaining,block);
   // Rounds down to Align. For example, 10,000 bytes above the reserve gives 8,192, and anything
   // under 4,096 gives 0.
   return (int)(next-next%Align);
  }
  // Creates small files that occupy free MFT records.
  // Returns how many were created; stops when the MFT grows or free space drops too much.
  static int FillMft(string folder,int limit,Func<long> mftSize,Func<long> available,
      CancellationToken cancel,Action<ProgressInfo> progress,TextWriter log,int phases){
   int created=0;
   var record=new byte[520+40];
   string dir=null;
   // A value of -1 means the MFT size is unknown, and the growth check is skipped.
   long baseSize=mftSize==null?-1:mftSize();
   long baseFree=available();
   bool stopped=false;
   log.WriteLine("Záznamy MFT: délka MFT před čištěním {0}.",baseSize<0?"není známa":baseSize+" B");
   while(created<limit){
    cancel.ThrowIfCancellationRequested();
    string path=null;
    try{
     // Starts a new subdirectory every 2000 files: mft-0000, mft-0001 and so on.
     if(created%2000==0){dir=Path.Combine(folder,"mft-"+(created/2000).ToString("D4"));Directory.CreateDirectory(dir);}
     path=Path.Combine(dir,created.ToString("D8")+new string('0',40));
     using(var f=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.None,1,FileOptions.None))
      f.Write(record,0,record.Length);
     created++;
     if(created%500==0)Update(progress,"Čištění volných záznamů MFT ("+created+")",0,1,0,phases);
     // Growth and free space are checked only every 16 files.
     if(created%16==0){
      if(baseSize>=0&&mftSize()>baseSize){stopped=true;break;}                 // MFT grew
      // Free space may drop by 256 KiB plus 220 bytes per file. After 1600 files the limit is
      // 614,144 bytes.
      if(baseFree-available()>256*1024+created*220L){stopped=true;break;}
     }
    }catch(IOException ex){
     // Removes the file that was being created when the error hit, and ignores any failure to
     // delete it.
     try{if(path!=null&&File.Exists(path))File.Delete(path);}catch(Exception){}
     log.WriteLine("Čištění MFT ukončeno: {0}",ex.Message);break;
    }
   }
   log.WriteLine("Záznamy MFT: vytvořeno {0} malých souborů{1}.",created,
    stopped?"; volné záznamy jsou obsazené, MFT začala růst":created>=limit?" (dosažen limit)":"");
   log.Flush();
   return created;
  }
  /// <summary>
  /// Makes up to 10 attempts 300 ms apart, treats a missing folder as done, and rethrows the tenth
  /// failure.
  /// </summary>
  static void DeleteTree(string folder){
   int cleanupTries=0;
   while(true){
    try{Directory.Delete(folder,true);break;}
    catch(DirectoryNotFoundException){break;}
    catch(Exception){if(++cleanupTries>=10)throw;Thread.Sleep(300);}
   }
  }
  public static WipeResult FreeSpace(string root,Settings options,CancellationToken cancel,Action<ProgressInfo> progress,TextWriter log,Func<string,ITarget> create,Action settle,Func<long> mftSize=null){
   var info=new DriveInfo(root);var format=info.DriveFormat;
   if(!format.Equals("NTFS",StringComparison.OrdinalIgnoreCase)&&!format.Equals("FAT",StringComparison.OrdinalIgnoreCase)&&!format.Equals("FAT32",StringComparison.OrdinalIgnoreCase)&&!format.Equals("exFAT",StringComparison.OrdinalIgnoreCase))throw new NotSupportedException("Volné místo: podporováno NTFS, FAT/FAT32 a exFAT.");
   bool ntfs=format.Equals("NTFS",StringComparison.OrdinalIgnoreCase);
   // Queries DriveInfo on every call, so Fill always sees the current free space.
   Func<long> avail=()=>new DriveInfo(root).AvailableFreeSpace;
   // Each temporary file is capped at 1 GiB, and the MFT is filled only on NTFS when WipeMft is
   // set.
   var first=Fill(root,options,cancel,progress,log,avail,1<<30,create,settle,
    options.WipeMft&&ntfs?MftFileLimit:0,mftSize);
   if(!options.SecondRound)return first;
   if(settle!=null)settle();
   log.WriteLine("Druhé kolo zaplnění.");log.Flush();
   // The second round runs after settle, with one pass (zeros, then verify), no settle and no MFT
   // filling. Only Bytes is merged into the first result.
   var round2=new Settings{Passes=1,ReserveBytes=options.ReserveBytes,BufferBytes=options.BufferBytes};
   Action<ProgressInfo> progress2=progress==null?null:new Action<ProgressInfo>(p=>{
    progress(new ProgressInfo{Stage="Druhé kolo — "+p.Stage,Completed=p.Completed,Total=p.Total,Phase=p.Phase,Phases=p.Phases});});
   var second=Fill(root,round2,cancel,progress2,log,avail,1<<30,create,null,0,null);
   first.Bytes=Math.Max(first.Bytes,second.Bytes);
   return first;
  }
  /// <summary>
  /// CreateNew fails if the file already exists. WriteThrough sends writes to disk, and
  /// DeleteOnClose removes the file when the target is disposed.
  /// </summary>
  static ITarget DefaultTemp(string path){return new StreamTarget(new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,Align,FileOptions.WriteThrough|FileOptions.DeleteOnClose));}
  public static WipeResult Fill(string root,Settings options,CancellationToken cancel,Action<ProgressInfo> progress,TextWriter log,Func<long> available,long fileLimit,Func<string,ITarget> create,Action settle=null,int mftFiles=0,Func<long> mftSize=null){
   options.Validate();if(fileLimit<options.BufferBytes)throw new ArgumentException("Neplatný limit dočasného souboru.");if(create==null)create=DefaultTemp;
   long initial=available();
   // For example, 10,000,000,000 free with a 1,000,000,000 reserve gives 9,000,000,000, which
   // rounds down to 8,999,997,440. The budget is used only for progress and the result; free space
   // drives the filling.
   long budget=initial>options.ReserveBytes?initial-options.ReserveBytes:0;
   budget-=budget%Align;
   if(budget==0)throw new IOException("Není dost volného místa nad nastavenou rezervou.");
   string folder=Path.Combine(root,"TotalDelete-temp-"+Guid.NewGuid().ToString("N"));
   var targets=new System.Collections.Generic.List<ITarget>();
   var lengths=new System.Collections.Generic.List<long>();
   byte[] buffer=new byte[options.BufferBytes];
   long written=0;
   bool createdFolder=false;
   Exception operationFailure=null;
   try{
    cancel.ThrowIfCancellationRequested();
    Directory.CreateDirectory(folder);createdFolder=true;
    // Throws before any data is written if the folder is sparse, compressed, encrypted or a
    // reparse point.
    RejectSpecial(File.GetAttributes(folder));
    log.WriteLine("Počáteční rozpočet {0} B, rezerva {1} B.",budget,options.ReserveBytes);log.Flush();
    if(mftFiles>0)FillMft(folder,mftFiles,mftSize,available,cancel,progress,log,options.Passes+1);
    using(var random=RandomNumberGenerator.Create()){
     // stop is set only on a full disk. atSameSpot counts settle rounds that added nothing, and
     // retries caps the total number of settle rounds at 60.
     bool stop=false;int atSameSpot=0;int retries=0;
     while(!stop){
      long before=written;
      while(!stop){
       cancel.ThrowIfCancellationRequested();
       // Checks for room first, so that no empty file is created once free space reaches the
       // reserve.
       if(AlignedFill(available(),options.ReserveBytes,long.MaxValue,buffer.Length)==0)break;
       string path=Path.Combine(folder,"fill-"+targets.Count.ToString("D6")+".tmp");
       // The target is added before its attributes are checked, so the finally block disposes it
       // even if the check throws. lengths stays index-aligned with targets.
       var target=create(path);targets.Add(target);lengths.Add(0);RejectSpecial(File.GetAttributes(path));
       long fileWritten=0;
       while(fileWritten<fileLimit){
        cancel.ThrowIfCancellationRequested();
        int count=AlignedFill(available(),options.ReserveBytes,fileLimit-fileWritten,buffer.Length);
        if(count==0)break;
        // The fill itself is the first write pass, so it writes zeros when Passes is 1.
        if(options.Passes==1)Array.Clear(buffer,0,buffer.Length);else random.GetBytes(buffer);
        try{
         target.Write(buffer,count);
        }catch(IOException ex){
         // A full disk here is not an error: it ends the filling.
         if(!IsDiskFull(ex))throw;
         log.WriteLine("Jednotka se zaplnila dříve, než určovala rezerva; plnění ukončeno.");log.Flush();
         stop=true;break;
        }
        // The recorded length tells later passes exactly how many bytes of each file to rewrite
        // and verify.
        fileWritten+=count;written+=count;lengths[lengths.Count-1]=fileWritten;
        // The total grows to match written when more space frees up than the budget expected.
        Update(progress,"Vyplňování volného místa",Math.Min(written,Math.Max(budget,written)),Math.Max(budget,written),0,options.Passes+1);
       }
       target.Flush();
       // A file that received nothing means the reserve has been reached.
       if(fileWritten==0)break;
      }
      // Without settle, or after the disk filled up, the files are filled only once.
      if(settle==null||stop)break;
      if(retries>0&&written>before){log.WriteLine("Doplněno po ustálení: {0} B.",written-before);log.Flush();}
      atSameSpot=(written>before)?0:atSameSpot+1;
      if(atSameSpot>=SettleRounds)break;
      if(++retries>60)break;
      Update(progress,"Čekání na uvolnění smazaného místa",written,Math.Max(budget,written),0,options.Passes+1);
      settle();
     }
     if(written==0)throw new IOException("Nebyla zapsána žádná data nad rezervou.");
     log.WriteLine("Skutečně zapsáno a alokováno {0} B v {1} souborech.",written,targets.Count);log.Flush();
     // The fill was pass 0, so passes 1..Passes-1 rewrite and pass Passes verifies. With Passes=3:
     // random fill, random, zeros, verify.
     for(int pass=1;pass<=options.Passes;pass++){
      bool verify=pass==options.Passes;long done=0;
      for(int index=0;index<targets.Count;index++){
       var target=targets[index];target.Seek(0);
       long length=lengths[index];long offset=0;
       while(offset<length){
        cancel.ThrowIfCancellationRequested();
        int count=(int)Math.Min(buffer.Length,length-offset);
        // The offset is measured within the current file, so verify errors report file positions.
        if(verify)ReadZeros(target,buffer,count,offset);else{if(pass==options.Passes-1)Array.Clear(buffer,0,buffer.Length);else random.GetBytes(buffer);target.Write(buffer,count);}
        offset+=count;done+=count;Update(progress,verify?"Ověřování nul":"Přepis "+(pass+1)+"/"+options.Passes,done,written,pass,options.Passes+1);
       }
       if(!verify)target.Flush();
      }
      log.WriteLine("Fáze {0} dokončena.",pass+1);log.Flush();
     }
    }
    return new WipeResult{Bytes=written,InitialBudget=budget,Scope="VERIFIED_ALLOCATED_FREE_SPACE"};
   }catch(Exception ex){
    // Remembered so that a cleanup error does not replace the original exception.
    operationFailure=ex;
    throw;
   }finally{
    Exception cleanupFailure=null;
    // Every target is disposed even if some fail to dispose; only the last cleanup error is kept.
    foreach(var target in targets){try{target.Dispose();}catch(Exception ex){cleanupFailure=ex;}}
    if(createdFolder){try{DeleteTree(folder);}catch(Exception ex){cleanupFailure=ex;}}
    if(cleanupFailure==null){log.WriteLine("Úklid dočasných souborů: OK.");log.Flush();}
    else{log.WriteLine("Neúplný úklid dočasných souborů, zkontrolujte {0}: {1}",folder,cleanupFailure.Message);log.Flush();if(operationFailure==null)throw new IOException("Přepis proběhl, ale úklid dočasných souborů je neúplný. Zkontrolujte "+folder,cleanupFailure);}
   }
  }
  /// <summary>
  /// Throws if any of the four attributes is present.
  /// </summary>
  public static void RejectSpecial(FileAttributes attr){if((attr&(FileAttributes.SparseFile|FileAttributes.ReparsePoint|FileAttributes.Compressed|FileAttributes.Encrypted))!=0)throw new IOException("Komprimované, šifrované, sparse soubory a odkazy nejsou podporované.");}
  /// <summary>
  /// Upper limit on the number of tiny files FillMft may create.
  /// </summary>
  public const int MftFileLimit=300000;
 }
 /// <summary>
 /// Holds counters and a list of failures. Failed is readonly, so the list instance never changes,
 /// though it can be filled.
 /// </summary>
 public sealed class ShredResult{
  public int Files;
  public int Folders;
  public int Links;
  public int Streams;
  public int NotInPlace;
  public int CacheVerified;
  public int CloudOnly;
  public int ForeignFileSystem;
  public long Bytes;
  public readonly System.Collections.Generic.List<string> Failed=new System.Collections.Generic.List<string>();
 }
}
