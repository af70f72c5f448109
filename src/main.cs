/*
 * Packs the chosen files and folders into one ZIP inside a hidden staging folder under the output
 * folder, hashing each file with SHA-256 while it is written and stopping once the archive grows
 * past a byte limit. Scan flattens the inputs depth-first into Items with unique, slash-separated
 * entry names, and Run consumes them, then rereads the archive to compare every entry hash.
 * Archives larger than SplitBytes are cut into numbered raw volumes. Staging is renamed to a
 * timestamped folder only after all steps succeed, and any failure deletes it. StyledButton draws
 * its own disabled look.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Drawing;

namespace SubmissionCompressor
{
/// <summary>
/// Name is the archive entry name: folders end in "/" and keep Bytes at 0.
/// </summary>
public sealed class Item { public string Source; public string Name; public bool Directory; public long Bytes; }
public sealed class Update { public int Percent; public string Text; public Update(int p,string t){Percent=p;Text=t;} }
public sealed class Result { public string Directory; public string[] Files; public long Bytes; }

public static class Pack
{
    /// <summary>
    /// 24 MiB per volume, so a 60 MiB archive becomes .001 and .002 of 24 MiB each and .003 of 12
    /// MiB.
    /// </summary>
    public const long SplitBytes = 24L * 1024 * 1024;
    public const long LimitBytes = 400L * 1024 * 1024;

    /// <summary>
    /// Retries the move on IO or access errors for attempts 0–4, waiting 150, 300, 450, 600 and 750
    /// ms; a sixth failure propagates. A wait that returns true means cancellation was signalled,
    /// so it throws.
    /// </summary>
    public static void Commit(string staging, string final, CancellationToken token)
    {
        for (int attempt=0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { Directory.Move(staging,final); break; }
            catch (IOException) when (attempt<5) { if(token.WaitHandle.WaitOne(150*(attempt+1))) token.ThrowIfCancellationRequested(); }
            catch (UnauthorizedAccessException) when (attempt<5) { if(token.WaitHandle.WaitOne(150*(attempt+1))) token.ThrowIfCancellationRequested(); }
        }
    }

    /// <summary>
    /// Appending the separator keeps "C:\Data2" from counting as inside "C:\Data"; the comparison
    /// ignores case.
    /// </summary>
    static bool Within(string child,string parent)
    {
        return string.Equals(child,parent,StringComparison.OrdinalIgnoreCase) ||
            child.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Throws IOException on an empty list, more than 100000 entries, links or junctions, duplicate
    /// names (case-insensitive, such as two inputs both named "Docs"), an output folder inside a
    /// chosen folder, or a drive root.
    /// </summary>
    public static List<Item> Scan(string[] paths,string output,CancellationToken token)
    {
        if(paths.Length==0) throw new IOException("请先添加文件或文件夹。");
        var list=new List<Item>(); var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Assigned null first so the lambda can call itself for subfolders.
        Action<string,string> add=null;
        add=(p,name)=>{
            token.ThrowIfCancellationRequested();
            if(list.Count>=100000) throw new IOException("文件数量超过十万，请缩小打包范围。");
            var attr=File.GetAttributes(p);
            if((attr & FileAttributes.ReparsePoint)!=0) throw new IOException("不支持链接或联接目录，请选择真实文件："+p);
            if(!names.Add(name.TrimEnd('/'))) throw new IOException("存在同名或重复选择的内容："+name+"。请移除重复项，或分别打包。");
            bool isDir=(attr&FileAttributes.Directory)!=0;
            list.Add(new Item{Source=p,Name=name+(isDir?"/":""),Directory=isDir,Bytes=isDir?0:new FileInfo(p).Length});
            // Children are sorted case-insensitively, so entry order does not depend on file
            // system listing order.
            if(isDir) foreach(var child in Directory.GetFileSystemEntries(p).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase)) add(child,name+"/"+Path.GetFileName(child));
        };
        foreach(var input in paths){
            // Trailing separators are removed so GetFileName returns the folder's own name; a
            // drive root gives an empty or colon-bearing name, which is rejected two lines later.
            string p=Path.GetFullPath(input).TrimEnd(Path.DirectorySeparatorChar);
            if(Directory.Exists(p) && Within(Path.GetFullPath(output),p)) throw new IOException("保存位置不能在待压缩文件夹内，请选择其他位置。");
            string name=Path.GetFileName(p); if(string.IsNullOrEmpty(name)||name.Contains(":")) throw new IOException("请勿直接选择磁盘根目录。"); add(p,name);
        }
        return list;
    }

    static string Hash(Stream stream){ using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""); }

    public static Result Run(string[] paths,string output,string name,CancellationToken token,IProgress<Update> progress,long limit=LimitBytes)
    {
        if(string.IsNullOrWhiteSpace(name) || name!=name.Trim() || name.EndsWith(".") || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0
            || name=="." || name==".." || name.Length>80)
            throw new IOException("压缩包名称请使用 1–80 个有效字符，不要带扩展名、末尾空格或句点。");
        output=Path.GetFullPath(output); if(!Directory.Exists(output)) throw new IOException("保存文件夹不存在，请重新选择。");
        progress.Report(new Update(0,"正在统计文件…"));
        // total counts only file bytes, and done tracks uncompressed bytes read, so progress
        // follows input rather than output.
        var items=Scan(paths,output,token); long total=items.Sum(item=>item.Bytes); long done=0;
        var hashes=new Dictionary<string,string>();
        // Staging sits inside the output folder, so the final Directory.Move stays on the same
        // volume.
        string staging=Path.Combine(output,".投稿压缩临时-"+Guid.NewGuid().ToString("N"));
        string zip=Path.Combine(staging,name+".zip"); Directory.CreateDirectory(staging);
        try {
            using(var archive=new ZipArchive(new FileStream(zip,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None),ZipArchiveMode.Create))
            {
                byte[] b=new byte[128*1024];
                foreach(var item in items){
                    // Folders get an entry with no content.
                    token.ThrowIfCancellationRequested(); var entry=archive.CreateEntry(item.Name,CompressionLevel.Optimal); if(item.Directory) continue;
                    using(var input=new FileStream(item.Source,FileMode.Open,FileAccess.Read,FileShare.Read))
                    using(var content=entry.Open())
                    using(var sha=SHA256.Create()){
                        int read; long lastUpdate=-1, lastCheck=done;
                        while((read=input.Read(b,0,b.Length))>0)
                        {
                            token.ThrowIfCancellationRequested(); content.Write(b,0,read); sha.TransformBlock(b,0,read,null,0); done+=read;
                            // The compressed size on disk is checked about once per 1048576 input
                            // bytes.
                            if(done-lastCheck>=1048576) { lastCheck=done;
                                if(new FileInfo(zip).Length>limit) throw new IOException("压缩后超过官网单次 400 MiB 限制。请减少内容或通过外部网盘链接投稿。");
                            }
                            // Maps input progress onto 0–75: with 30 MiB done of 60 MiB, percent
                            // is 37. Empty input reports 75, and a value is reported only when it
                            // changes.
                            int percent=total==0?75:(int)Math.Min(75,done*75/total); if(percent!=lastUpdate){ progress.Report(new Update(percent,"正在压缩："+item.Name)); lastUpdate=percent; }
                        }
                        // Keyed by entry name so the verification pass can look each file up.
                        sha.TransformFinalBlock(new byte[0],0,0); hashes[item.Name]=BitConverter.ToString(sha.Hash).Replace("-","");
                    }
                    if(new FileInfo(zip).Length>limit) throw new IOException("压缩后超过官网单次 400 MiB 限制。请减少内容或通过外部网盘链接投稿。");
                }
            }
            // Disposing the archive writes its remaining data, so the size is checked again here.
            token.ThrowIfCancellationRequested(); long size=new FileInfo(zip).Length;
            if(size>limit) throw new IOException("压缩后超过官网单次 400 MiB 限制。请减少内容或通过外部网盘链接投稿。");
            progress.Report(new Update(78,"正在读取压缩包，核验每个文件的 SHA-256…"));
            using(var archive=ZipFile.OpenRead(zip))
                foreach(var entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Folder entries end in "/" and have no recorded hash.
                    if(!entry.FullName.EndsWith("/"))
                        using(var stream=entry.Open()) if(Hash(stream)!=hashes[entry.FullName]) throw new IOException("压缩包内容核验失败："+entry.FullName);
                }
            var files=new List<string>();
            if(size<=SplitBytes) files.Add(zip);
            else {
                using(var input=File.OpenRead(zip)){ byte[] b=new byte[128*1024]; int number=1;
                    while(input.Position<input.Length){ token.ThrowIfCancellationRequested();
                        string file=zip+"."+(number++).ToString("D3"); files.Add(file);
                        using(var volume=new FileStream(file,FileMode.CreateNew)){ long left=SplitBytes; while(left>0){ token.ThrowIfCancellationRequested(); int read=input.Read(b,0,(int)Math.Min(b.Length,left)); if(read==0)break; volume.Write(b,0,read); left-=read; }}
                        // Splitting progress runs from 85 up to 97 when the whole archive has been
                        // read.
                        progress.Report(new Update(85+(int)(input.Position*12/size),"正在生成分卷："+Path.GetFileName(file)));
                    }}
                // After a split, only the volumes remain in staging.
                File.Delete(zip);
            }
            token.ThrowIfCancellationRequested();
            // The local timestamp plus six GUID hex characters keep repeated runs from colliding.
            string final=Path.Combine(output,name+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
            Directory.Move(staging,final);
            progress.Report(new Update(100,"压缩完成，已核验文件内容。"));
            // File paths are rebased onto the renamed folder; Bytes is the whole archive size, not
            // a per-volume size.
            return new Result{Directory=final,Bytes=size,Files=files.Select(file=>Path.Combine(final,Path.GetFileName(file))).ToArray()};
        }catch{ if(Directory.Exists(staging)) Directory.Delete(staging,true); throw; }
    }
}

/// <summary>
/// When enabled it paints as a normal Button; when disabled it fills a dark background with a
/// border and centred, muted single-line text.
/// </summary>
public sealed class StyledButton : Button {
    protected override void OnPaint(PaintEventArgs e)
    {
        if(Enabled){ base.OnPaint(e); return; }
        e.Graphics.Clear(Color.FromArgb(15,38,51));
        using(var border=new Pen(Color.FromArgb(39,69,84))) e.Graphics.DrawRectangle(border,0,0,Width-1,Height-1);
        TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,Color.FromArgb(122,151,165),
            TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);
    }
}
}
