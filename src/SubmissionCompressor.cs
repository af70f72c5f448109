/*
 * Builds the main window, where the user lists files and folders, names the archive, picks an
 * output folder and a format, then runs a compression. Compress copies the inputs out of the
 * controls and disables the controls in the locked list. It then runs HighCompression.Run or
 * Pack.Run on a worker thread, passing a cancellation token and a progress reporter whose updates
 * come back to the UI thread through Update. The cancellation field is non-null only while a run
 * is in progress. The cancel button and the close handler both depend on that state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace SubmissionCompressor
{
    public sealed class MainForm : Form
    {
        private readonly ListBox sources = new ListBox();
        private readonly TextBox output = new TextBox();
        private readonly TextBox name = new TextBox();
        private readonly ComboBox format = new ComboBox();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button start = new StyledButton();
        private readonly Button cancel = new StyledButton();
        private readonly Button open = new StyledButton();
        /// <summary>
        /// Holds controls that are disabled during a run and re-enabled afterwards. It includes the
        /// list, the name, output and format inputs, and every button made by MakeButton. Start,
        /// cancel and open are toggled separately.
        /// </summary>
        private readonly List<Control> locked = new List<Control>();
        /// <summary>
        /// Set at the start of Compress and disposed and nulled in its finally block. Both the
        /// cancel button and FormClosing test it for null to tell whether a run is active.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Cleared when a run starts and set only after success. The open button uses it to launch
        /// Explorer.
        /// </summary>
        private string resultFolder;
        private static readonly Color BackgroundColor = Color.FromArgb(5, 21, 32);
        private static readonly Color PanelColor = Color.FromArgb(12, 40, 54);
        private static readonly Color TextColor = Color.FromArgb(223, 239, 245);
        private static readonly Color MutedColor = Color.FromArgb(168, 197, 209);
        private static readonly Color Cyan = Color.FromArgb(100, 223, 237);
        public MainForm()
        {
            Text = "投稿压缩助手 v1.1.0 · WELLEVAN";
            Font = new Font("Microsoft YaHei UI", 10F);
            BackColor = BackgroundColor; ForeColor = TextColor;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(720, 740); Size = new Size(850, 850);
            AutoScaleMode = AutoScaleMode.Dpi;
            // There are eleven rows, matched in order to the eleven controls added below. Only the
            // fourth row, the source list, is percentage-sized, so it absorbs any extra height
            // when the window is resized.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 11, Padding = new Padding(28) };
            Controls.Add(root);
            foreach (RowStyle row in new[]{new RowStyle(SizeType.Absolute,46),new RowStyle(SizeType.Absolute,55),new RowStyle(SizeType.Absolute,42),new RowStyle(SizeType.Percent,100),new RowStyle(SizeType.Absolute,42),new RowStyle(SizeType.Absolute,60),new RowStyle(SizeType.Absolute,72),new RowStyle(SizeType.Absolute,50),new RowStyle(SizeType.Absolute,28),new RowStyle(SizeType.Absolute,60),new RowStyle(SizeType.Absolute,53)}) root.RowStyles.Add(row);
            root.Controls.Add(Label("投稿压缩助手", 23, TextColor));
            root.Controls.Add(Label("7z 高压缩 / ZIP 通用格式；超过 24 MiB 自动分卷，单次最多 400 MiB。\n高压缩更耗时；已压缩的 EXE、视频等不一定能明显缩小。", 10, MutedColor));
            FlowLayoutPanel add = Flow();
            add.Controls.Add(MakeButton("添加文件", delegate {
                using (OpenFileDialog d=new OpenFileDialog{Multiselect=true,Title="选择要打包的文件（可多选）"}) if(d.ShowDialog()==DialogResult.OK) Add(d.FileNames);
            }));
            add.Controls.Add(MakeButton("添加文件夹", delegate {
                using (FolderBrowserDialog d=new FolderBrowserDialog{Description="选择完整的程序文件夹；文件夹内全部内容都会被打包"}) if(d.ShowDialog()==DialogResult.OK) Add(new string[]{d.SelectedPath});
            }));
            // The selection is copied to an array before removal, because removing items changes
            // SelectedItems while it is being enumerated.
            add.Controls.Add(MakeButton("移除选中", delegate { foreach (object item in sources.SelectedItems.Cast<object>().ToArray()) sources.Items.Remove(item); }));
            root.Controls.Add(add);
            sources.Dock = DockStyle.Fill; sources.BackColor = PanelColor; sources.ForeColor = TextColor; sources.BorderStyle = BorderStyle.FixedSingle;
            sources.SelectionMode = SelectionMode.MultiExtended; sources.HorizontalScrollbar = true; sources.IntegralHeight = false;
            root.Controls.Add(sources); locked.Add(sources);
            root.Controls.Add(Label("文件夹包含的代码、缓存等也会打包；发布程序时请只选择 EXE 和运行依赖。", 9, MutedColor));
            TableLayoutPanel nameRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105)); nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            nameRow.Controls.Add(Label("压缩包名称", 10, TextColor)); StyleInput(name); name.Text = "我的投稿"; nameRow.Controls.Add(name);
            root.Controls.Add(nameRow); locked.Add(name);
            TableLayoutPanel outputRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105)); outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            outputRow.Controls.Add(Label("保存位置", 10, TextColor)); StyleInput(output);
            output.Text = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); outputRow.Controls.Add(output);
            outputRow.Controls.Add(MakeButton("浏览…",delegate {
                using(FolderBrowserDialog d=new FolderBrowserDialog{SelectedPath=output.Text}) if(d.ShowDialog()==DialogResult.OK) output.Text=d.SelectedPath;}));
            root.Controls.Add(outputRow); locked.Add(output);
            TableLayoutPanel modeRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            modeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105)); modeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            modeRow.Controls.Add(Label("压缩模式", 10, TextColor));
            format.DropDownStyle=ComboBoxStyle.DropDownList;
            format.Items.AddRange(new object[]{"7z 高压缩（推荐，整包压缩）", "ZIP 通用（可用 Windows 解压）"}); format.SelectedIndex=0;
            format.Dock=DockStyle.Top; format.BackColor=PanelColor; format.ForeColor=TextColor; format.Margin=new Padding(0,8,10,0);
            modeRow.Controls.Add(format); root.Controls.Add(modeRow); locked.Add(format);
            // Owner drawing paints the dropdown items in the dark theme. The selected item gets a
            // lighter fill. An index of -1 paints only the background.
            format.DrawMode=DrawMode.OwnerDrawFixed; format.ItemHeight=25;
            format.DrawItem += delegate(object sender,DrawItemEventArgs args){
                using(SolidBrush brush=new SolidBrush((args.State & DrawItemState.Selected)!=0?Color.FromArgb(24,65,82):PanelColor)) args.Graphics.FillRectangle(brush,args.Bounds);
                if(args.Index>=0) TextRenderer.DrawText(args.Graphics,format.Items[args.Index].ToString(),format.Font,args.Bounds,TextColor,TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine);
            };
            progress.Dock=DockStyle.Fill; progress.Style=ProgressBarStyle.Continuous; progress.Margin=new Padding(0,4,0,8);
            root.Controls.Add(progress);
            status.Text = "就绪 · 不会修改源文件。每次结果保存在新的独立文件夹。"; status.Dock = DockStyle.Fill; status.ForeColor = MutedColor; status.AutoEllipsis = true; status.Padding=new Padding(0,8,0,0); root.Controls.Add(status);
            FlowLayoutPanel actions=Flow();
            start.Text = "开始压缩"; SetupButton(start, true);
            // Compress catches its own exceptions, so awaiting it inside the async handler does
            // not let errors escape to the message loop.
            start.Click += async delegate { await Compress(); };
            cancel.Text = "取消"; SetupButton(cancel, false); cancel.Enabled = false;
            cancel.Click += delegate { if(cancellation!=null) cancellation.Cancel(); };
            open.Text = "打开结果文件夹"; SetupButton(open, false); open.Width=170; open.Enabled=false;
            // The folder path is wrapped in quotes so that paths with spaces reach Explorer as a
            // single argument.
            open.Click += delegate { if(resultFolder!=null) System.Diagnostics.Process.Start("explorer.exe", "\""+resultFolder+"\""); };
            actions.Controls.Add(start); actions.Controls.Add(cancel); actions.Controls.Add(open); root.Controls.Add(actions);
            FormClosing += delegate(object sender, FormClosingEventArgs args) {
                // Closing during a run is refused and cancellation is requested instead. Closing
                // succeeds only on a later attempt, after Compress's finally block has cleared the
                // field.
                if(cancellation!=null){ args.Cancel=true; cancellation.Cancel(); status.Text="正在取消并清理本次临时文件，请稍候再关闭。"; }
            };
        }
        private static Label Label(string text, float size, Color color) { return new Label{Text=text,Font=new Font("Microsoft YaHei UI",size),ForeColor=color,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true}; }
        private static FlowLayoutPanel Flow(){ return new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,Margin=new Padding(0),Padding=new Padding(0)}; }
        private static void StyleInput(TextBox input) { input.BackColor=PanelColor; input.ForeColor=TextColor; input.BorderStyle=BorderStyle.FixedSingle; input.Dock=DockStyle.Top; input.Margin=new Padding(0,10,10,0); }
        /// <summary>
        /// Primary buttons get a cyan background with dark text. The others use the panel colour.
        /// All buttons are fixed at 116 by 36, and the open button is widened to 170 after this
        /// call.
        /// </summary>
        private static void SetupButton(Button button, bool primary) { button.AutoSize=false;button.Size=new Size(116,36);button.Margin=new Padding(0,2,10,2);button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderColor=Color.FromArgb(57,101,119);button.BackColor=primary?Cyan:PanelColor;button.ForeColor=primary?BackgroundColor:TextColor;button.Cursor=Cursors.Hand; }
        /// <summary>
        /// Every button made here joins the locked list, so it is unavailable while compressing.
        /// </summary>
        private Button MakeButton(string text, Action action) { Button b=new StyledButton{Text=text};SetupButton(b,false);b.Click+=delegate{action();};locked.Add(b);return b; }
        /// <summary>
        /// A path already in the list is skipped under a case-insensitive comparison, so C:\A and
        /// c:\a count as one entry. A folder and a file inside it are both kept.
        /// </summary>
        private void Add(string[] paths){ foreach (string path in paths) if(!sources.Items.Cast<string>().Any(item=>item.Equals(path,StringComparison.OrdinalIgnoreCase))) sources.Items.Add(path); }
        private async Task Compress()
        {
            // The values are read on the UI thread before Task.Run, because the worker must not
            // touch controls.
            string[] paths = sources.Items.Cast<string>().ToArray();
            string destination = output.Text.Trim(), archiveName = name.Text.Trim();
            // The first format entry selects HighCompression. Any other selection uses Pack with
            // Pack.LimitBytes.
            bool high=format.SelectedIndex==0;
            // An empty list returns before any state changes, so nothing needs to be restored.
            if (paths.Length==0) { status.Text="请先添加要压缩的文件或文件夹。"; return; }
            // A new source is created for each run, and the finally block below disposes it.
            cancellation=new CancellationTokenSource();
            CancellationToken token=cancellation.Token;
            foreach (Control c in locked) c.Enabled=false;
            start.Enabled=false; cancel.Enabled=true; open.Enabled=false; progress.Value=0; resultFolder=null;
            try {
                // The Progress object is created on the UI thread, so its callback, Update, runs
                // there even though reports come from the worker.
                Progress<Update> reporter=new Progress<Update>(Update);
                Result result=await Task.Run(()=>high?HighCompression.Run(paths,destination,archiveName,token,reporter):Pack.Run(paths,destination,archiveName,token,reporter,Pack.LimitBytes));
                // The result folder is stored before the open button is enabled, so a click always
                // finds a path.
                resultFolder=result.Directory; open.Enabled=true;
                // The byte total is divided by 1048576 to give MiB. For example, 25165824 bytes
                // shows as 24.00. Files.Length is repeated so the user knows how many parts to
                // upload.
                status.Text="完成 · "+result.Files.Length+" 个文件，共 "+(result.Bytes/1048576D).ToString("0.00")+" MiB。上传时请选择全部 "+result.Files.Length+" 个文件。";
            }catch(OperationCanceledException){ status.Text="已取消，本次临时文件已清理。"; progress.Value=0;
            }catch(Exception error){ status.Text="未完成："+error.Message; MessageBox.Show(this,error.Message,"压缩未完成",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }finally{ cancellation.Dispose(); cancellation=null; foreach(Control c in locked)c.Enabled=true;start.Enabled=true;cancel.Enabled=false; }
        }

        /// <summary>
        /// Runs on the UI thread. ProgressBar.Value throws outside the bar's range, which is 0 to
        /// 100 by default, so reports must stay within it.
        /// </summary>
        private void Update(Update update){ progress.Value=update.Percent;status.Text=update.Text;}
    }
}
