/*
 * Starts the app: it either runs a self-test against a folder given on the command line or opens
 * the main window. It returns 0 on success and 1 on any exception. The three progress sinks take
 * Update reports and either discard them or cancel a CancellationTokenSource once a percentage is
 * reached.
 */
using System;
using System.Windows.Forms;
using System.IO;
namespace SubmissionCompressor
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Exactly two arguments with "--self-test" first call Tests.Run with the second
                // argument and return 0 without showing any window.
                if (args.Length == 2 && args[0] == "--self-test") { Tests.Run(args[1]); return 0; }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm()); return 0;
            }
            catch (Exception error)
            {
                // Any failure with two or more arguments writes the full exception text as a
                // report file into args[1], resolved to a full path. Otherwise only the message is
                // shown in a dialog.
                if (args.Length > 1)
                { File.WriteAllText(Path.Combine(Path.GetFullPath(args[1]),"失败报告.txt"),error.ToString()); return 1; }
                MessageBox.Show(error.Message, "投稿压缩助手"); return 1;
            }
        }
    }
    /// <summary>
    /// Drops every report it receives.
    /// </summary>
    internal sealed class QuietProgress : IProgress<Update>
    {
        public void Report(Update update) {}
    }
    internal sealed class CancelProgress : IProgress<Update>
    {
        private readonly System.Threading.CancellationTokenSource source;
        public CancelProgress(System.Threading.CancellationTokenSource value) { source = value; }
        public void Report(Update update)
        {
            // Cancels on the first report above 0 percent. A report at exactly 0 does not cancel.
            if (update.Percent>0) source.Cancel();
        }
    }
    internal sealed class CancelEngineProgress : IProgress<Update>
    {
        private readonly System.Threading.CancellationTokenSource source;
        public CancelEngineProgress(System.Threading.CancellationTokenSource value) { source = value; }
        public void Report(Update update)
        {
            // Cancels once a report reaches 30 percent or more. For example, 29 is ignored and 30
            // cancels.
            if (update.Percent >= 30) source.Cancel();
        }
    }
}
