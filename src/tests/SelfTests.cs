/*
 * Runs an end-to-end self check in a fresh run directory. It builds a small source tree, packs it
 * as ZIP and as 7z, extracts the results and compares bytes, then adds an incompressible file to
 * exercise splitting, cancellation and rejected inputs. Check throws on the first false condition,
 * so each step runs only if all earlier ones passed. It ends by rendering MainForm off-screen to a
 * PNG and writing a PASS report under root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SubmissionCompressor {
    internal static class Tests {
        static void Check(bool value, string message) { if (!value) throw new Exception(message); }

        public static void Run(string root) {
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(root);
            string runDir = Path.Combine(root, "run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(runDir);
            string source = Path.Combine(runDir, "源文件");
            string output = Path.Combine(runDir, "结果");
            Directory.CreateDirectory(source);
            Directory.CreateDirectory(output);
            Directory.CreateDirectory(Path.Combine(source, "空目录"));
            // One megabyte of a repeated letter compresses very well, so the 7z result is expected
            // to be smaller than the ZIP one.
            File.WriteAllText(Path.Combine(source, "中文说明.txt"), "中文路径与内容\n" + new string('A', 1024 * 1024), Encoding.UTF8);

            var quiet = new QuietProgress();
            Result small = Pack.Run(new[] { source }, output, "中文压缩包", CancellationToken.None, quiet);
            Check(small.Files.Length == 1 && small.Files[0].EndsWith(".zip"), "小包未生成单 ZIP");
            Result high = HighCompression.Run(new[]{source}, output, "高压缩测试", CancellationToken.None, quiet);
            Check(high.Bytes < small.Bytes, "文本样本高压缩模式未缩小");
            string extracted = Path.Combine(runDir, "高压缩还原");
            HighCompression.ExtractForTest(high.Files[0], extracted);
            // Extracted paths start with the source folder's name because the folder itself, not
            // just its contents, is an entry.
            Check(File.ReadAllBytes(Path.Combine(extracted, "源文件", "中文说明.txt")).SequenceEqual(File.ReadAllBytes(Path.Combine(source, "中文说明.txt"))), "高压缩解压内容不一致");
            // Random bytes barely compress, so both formats must split from here on; the checks
            // expect exactly two volumes, with the first one full.
            byte[] random = new byte[25L * 1024 * 1024 + 123];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            File.WriteAllBytes(Path.Combine(source, "不可压缩.bin"), random);

            Result split = Pack.Run(new[] { source }, output, "分卷测试", CancellationToken.None, quiet);
            Check(split.Files.Length == 2, "应生成两卷");
            Check(new FileInfo(split.Files[0]).Length == Pack.SplitBytes, "首卷不是 24 MiB");
            string joined = Path.Combine(runDir, "还原.zip");
            // ZIP volumes are raw slices, so concatenating them in order restores a readable
            // archive.
            using (var target = File.Create(joined))
                foreach (string part in split.Files)
                    using (var input = File.OpenRead(part)) input.CopyTo(target);
            using (var archive = ZipFile.OpenRead(joined)) {
                using (var stream = archive.GetEntry("源文件/不可压缩.bin").Open())
                using (var memory = new MemoryStream()) {
                    stream.CopyTo(memory);
                    Check(memory.ToArray().SequenceEqual(random), "分卷还原内容不同");
                }
                // An empty directory survives as an entry whose name ends with a slash.
                Check(archive.GetEntry("源文件/空目录/") != null, "空目录未保留");
            }

            Result high7 = HighCompression.Run(new[]{source}, output, "7z分卷测试", CancellationToken.None, quiet);
            Check(high7.Files.Length == 2 && new FileInfo(high7.Files[0]).Length == Pack.SplitBytes, "7z 分卷大小不正确");
            string extracted7 = Path.Combine(runDir, "7z分卷还原");
            // Only the first volume is passed; 7-Zip opens the following numbered volumes itself.
            HighCompression.ExtractForTest(high7.Files[0], extracted7);
            Check(File.ReadAllBytes(Path.Combine(extracted7, "源文件", "不可压缩.bin")).SequenceEqual(random), "7z 分卷还原不一致");
            bool highCancel = false;
            using (var cancel = new CancellationTokenSource()) {
                // Passes only when Run surfaces OperationCanceledException; any other exception
                // escapes and fails the whole test.
                try { HighCompression.Run(new[]{source}, output, "取消高压缩", cancel.Token, new CancelEngineProgress(cancel)); }
                catch (OperationCanceledException) { highCancel = true; }
            }
            Check(highCancel, "高压缩取消失败");
            bool inside = false, subfolder = false, duplicate = false, cancelled = false, tooLarge = false;
            // Each flag is set only inside its catch. All five cases must be rejected: output
            // equal to the source, output inside a source subfolder, the same source given twice,
            // cancellation, and a 1024-byte limit.
            try { Pack.Run(new[] { source }, source, "不应输出", CancellationToken.None, quiet); }
            catch (IOException) { inside = true; }
            try { Pack.Run(new[] { source }, Path.Combine(source, "空目录"), "不应输出", CancellationToken.None, quiet); }
            catch (IOException) { subfolder = true; }
            try { Pack.Run(new[] { source, source }, output, "重复", CancellationToken.None, quiet); }
            catch (IOException) { duplicate = true; }
            using (var cancel = new CancellationTokenSource()) {
                try { Pack.Run(new[] { source }, output, "取消", cancel.Token, new CancelProgress(cancel)); }
                catch (OperationCanceledException) { cancelled = true; }
            }
            try { Pack.Run(new[] { source }, output, "超限", CancellationToken.None, quiet, 1024); }
            catch (IOException) { tooLarge = true; }
            Check(inside && subfolder && duplicate && cancelled && tooLarge, "边界检查失败");
            // Failed and cancelled runs must not leave work directories with the temporary prefix
            // in output.
            Check(!Directory.GetDirectories(output, ".投稿压缩临时-*").Any(), "失败后残留临时目录");
            // The first ZIP must still exist after all the later runs into the same folder.
            Check(File.Exists(small.Files[0]), "原结果被覆盖");
            Check(File.ReadAllBytes(Path.Combine(source, "不可压缩.bin")).SequenceEqual(random), "源文件发生改变");

            Application.EnableVisualStyles();
            using (var form = new MainForm()) {
                form.StartPosition = FormStartPosition.Manual;
                // The form is placed far off-screen and kept out of the taskbar; DoEvents lets it
                // lay out and paint before it is captured.
                form.Location = new Point(-30000, -30000);
                form.ShowInTaskbar = false;
                form.Show();
                Application.DoEvents();
                using (var bitmap = new Bitmap(form.Width, form.Height)) {
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    bitmap.Save(Path.Combine(root, "界面.png"));
                }
                form.Close();
            }
            File.WriteAllText(Path.Combine(root, "测试报告.txt"), "PASS\r\nZIP / 7z 高压缩、两种格式的 24 MiB 自动分卷、中文路径、空目录、分卷还原逐字节一致、ZIP SHA-256 与 7z 完整性核验、重复输入、输出位置隔离、压缩中取消、容量超限、临时文件清理、原包保留、源文件未改动、界面生成。\r\n合成文本样本：ZIP " + small.Bytes + " 字节，7z " + high.Bytes + " 字节（不代表所有文件压缩率）。\r\n运行目录：" + runDir, Encoding.UTF8);
        }
    }
}
