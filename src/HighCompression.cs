/*
 * Builds a high-compression 7z archive from scanned inputs. It copies them into a private work
 * directory under the output folder, has the bundled 7z.exe compress and then test the result, and
 * cuts it into numbered volumes when it exceeds Pack.SplitBytes. Execute is the one path to the
 * external process: Run calls it twice in fixed order (add, then test) and ExtractForTest once.
 * Progress runs 0–25 while copying, 30 before compression, 80 before testing, 85–97 while
 * splitting and 100 at the end. Any failure in Run deletes the work directory before rethrowing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SubmissionCompressor {
    public static class HighCompression {
        /// <summary>
        /// Wraps a path in double quotes so that one containing spaces reaches 7z.exe as a single
        /// argument.
        /// </summary>
        static string Quote(string value) { return "\"" + value + "\""; }
        static string Engine {
            get {
                // Resolved against the application base directory, not the current directory, so
                // the exe must sit in a 7zip folder beside the program.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7zip", "7z.exe");
            }
        }

        /// <summary>
        /// Runs 7z.exe with the given arguments in directory and returns only on exit code 0. While
        /// waiting it polls every 120 ms for cancellation. When archive is non-null, it also throws
        /// as soon as that file grows past limit, which stops an oversized compression early
        /// instead of after it finishes.
        /// </summary>
        static void Execute(string arguments, string directory, string archive, CancellationToken token, long limit) {
            if (!File.Exists(Engine)) throw new IOException("缺少随包附带的 7zip/7z.exe，请完整解压工具 ZIP 后运行。");
            var info = new ProcessStartInfo(Engine, arguments) {
                WorkingDirectory = directory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            using (var process = Process.Start(info)) {
                // Both streams are drained asynchronously before waiting, because reading them
                // only after exit could deadlock once the child fills a pipe buffer.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                try {
                    while (!process.WaitForExit(120)) {
                        token.ThrowIfCancellationRequested();
                        if (archive != null && File.Exists(archive) && new FileInfo(archive).Length > limit) throw new IOException("压缩后超过官网单次 400 MiB 限制，请减少内容或使用外部下载链接。");
                    }
                    // Checked again after exit, because a cancel that arrives after the last poll
                    // would otherwise let a finished run pass.
                    token.ThrowIfCancellationRequested();
                    string message = error.GetAwaiter().GetResult() + output.GetAwaiter().GetResult();
                    // Only the last 1200 characters of stderr followed by stdout are kept; for
                    // example, 5000 characters of combined text keep indices 3800 onward.
                    if (process.ExitCode != 0) throw new IOException("7-Zip 未能完成操作：" + (message.Length > 1200 ? message.Substring(message.Length - 1200) : message));
                } catch {
                    // On any failure, including cancellation and the size limit, the child is
                    // killed and awaited. Both reads are then completed so the process is not
                    // disposed while they still run, and the original exception is rethrown.
                    if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
                    output.GetAwaiter().GetResult(); error.GetAwaiter().GetResult();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the final directory, the archive size before splitting, and the full paths of
        /// the archive or its volumes.
        /// </summary>
        public static Result Run(string[] paths, string output, string name, CancellationToken token, IProgress<Update> progress) {
            // name becomes part of file and directory names, so it must be non-blank, at most 80
            // characters, free of invalid file-name characters and must not end in a dot.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || name.EndsWith(".") || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..") throw new IOException("请填写有效压缩包名称（不带扩展名）。");
            output = Path.GetFullPath(output);
            if (!Directory.Exists(output)) throw new IOException("保存位置不存在。");
            progress.Report(new Update(0, "正在统计文件…"));
            var entries = Pack.Scan(paths, output, token);
            // The GUID suffix gives each run its own work directory; the self test searches output
            // for this prefix to detect leftovers.
            string workRoot = Path.Combine(output, ".投稿压缩临时-" + Guid.NewGuid().ToString("N"));
            string inputs = Path.Combine(workRoot, "内容");
            string archive = Path.Combine(workRoot, name + ".7z");
            Directory.CreateDirectory(inputs);
            try {
                long total = entries.Sum(item => item.Bytes), copied = 0;
                var buffer = new byte[128 * 1024];
                int lastPercent = -1;
                foreach (var item in entries) {
                    token.ThrowIfCancellationRequested();
                    // Entry names use forward slashes; they are mapped to the local separator
                    // under the content folder.
                    string target = Path.Combine(inputs, item.Name.Replace('/', Path.DirectorySeparatorChar));
                    if (item.Directory) Directory.CreateDirectory(target);
                    else {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // CreateNew throws if the target already exists, so two entries that map
                        // to the same name fail the run instead of overwriting each other.
                        using (var source = new FileStream(item.Source, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var destination = new FileStream(target, FileMode.CreateNew)) {
                            int read;
                            while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                                token.ThrowIfCancellationRequested();
                                destination.Write(buffer, 0, read);
                                copied += read;
                                // Copying fills 0–25 percent by bytes: with 100 MB total and 40 MB
                                // copied, 40*25/100 gives 10. An empty input set jumps straight to
                                // 25, which avoids division by zero. A report is sent only when
                                // the integer percent changes.
                                int current = total == 0 ? 25 : (int)Math.Min(25, copied * 25 / total);
                                if (current != lastPercent) {
                                    progress.Report(new Update(current, "正在准备：" + item.Name));
                                    lastPercent = current;
                                }
                            }
                        }
                    }
                }
                string listFile = Path.Combine(workRoot, "输入清单.txt");
                // Only top-level names are listed, written without a BOM to match -scsUTF-8. With
                // the content folder as the working directory, each item is stored under its own
                // relative path.
                File.WriteAllLines(listFile, Directory.GetFileSystemEntries(inputs).Select(Path.GetFileName), new UTF8Encoding(false));
                progress.Report(new Update(30, "正在高压缩（7z / LZMA2），耗时取决于文件内容…"));
                // -spd turns off wildcard matching, so names containing * or ? are taken
                // literally; -bsp0 silences progress output. The archive path is passed so that
                // Execute can abort once the file passes the limit.
                Execute("a -t7z -mx=9 -m0=LZMA2 -md=64m -mfb=273 -ms=on -mmt=2 -bsp0 -sccUTF-8 -scsUTF-8 -spd " + Quote(archive) + " " + Quote("@" + listFile), inputs, archive, token, Pack.LimitBytes);
                long size = new FileInfo(archive).Length;
                // Checked again after exit, because polling can miss growth in the final interval.
                if (size > Pack.LimitBytes) throw new IOException("压缩后超过官网单次 400 MiB 限制，请减少内容或使用外部下载链接。");
                progress.Report(new Update(80, "正在测试 7z 压缩包完整性…"));
                // Integrity test with no size watch; if it fails, it throws and the catch below
                // discards the archive.
                Execute("t -bsp0 -sccUTF-8 " + Quote(archive), inputs, null, token, Pack.LimitBytes);
                // The copies and the list are removed so that only the archive or its volumes
                // remain for Commit.
                Directory.Delete(inputs, true); File.Delete(listFile);
                var split = new System.Collections.Generic.List<string>();
                // Volumes are plain byte slices named .001, .002 and so on, each SplitBytes long
                // except the last. Progress maps position to 85–97: if size is 50 and SplitBytes
                // is 24, the first part reports 85 + 24*12/50 = 90.
                if (size <= Pack.SplitBytes) split.Add(archive);
                else {
                    using (var source = File.OpenRead(archive)) {
                        int index = 1;
                        while (source.Position < source.Length) {
                            token.ThrowIfCancellationRequested();
                            string part = archive + "." + (index++).ToString("D3"); split.Add(part);
                            using (var destination = new FileStream(part, FileMode.CreateNew)) {
                                long remaining = Pack.SplitBytes; int read;
                                while (remaining > 0) {
                                    token.ThrowIfCancellationRequested();
                                    if ((read = source.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length))) == 0) break;
                                    destination.Write(buffer, 0, read); remaining -= read;
                                }
                            }
                            progress.Report(new Update(85 + (int)(source.Position * 12 / size), "正在分卷：" + Path.GetFileName(part)));
                        }
                    }
                    // The unsplit archive is deleted once all volumes are written.
                    File.Delete(archive);
                }
                token.ThrowIfCancellationRequested();
                // The timestamp plus six GUID characters give repeated runs with the same name
                // distinct result directories.
                string final = Path.Combine(output, name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Pack.Commit(workRoot, final, token); progress.Report(new Update(100, "压缩与完整性检查完成。"));
                // The reported paths assume each produced file sits directly under final after
                // Commit.
                return new Result { Directory = final, Bytes = size, Files = split.Select(file => Path.Combine(final, Path.GetFileName(file))).ToArray() };
            } catch {
                // Deletes everything staged, including any volumes, before rethrowing.
                if (Directory.Exists(workRoot)) Directory.Delete(workRoot, true);
                throw;
            }
        }

        public static void ExtractForTest(string archive, string output) {
            Directory.CreateDirectory(output);
            // -y answers prompts with yes so that extraction does not wait for input; with no
            // archive to watch, the limit goes unused.
            Execute("x -y -bsp0 -sccUTF-8 -o" + Quote(output) + " " + Quote(archive), output, null, CancellationToken.None, Pack.LimitBytes);
        }
    }
}
