/*
 * Collects an IPA path and an output folder, then runs a build on a worker thread through
 * StartAction. A single CancellationTokenSource acts as the busy flag that the browse buttons,
 * closing and re-entry all check. Every bilingual text registers a delegate in translations, and
 * Translate replays them, so a language switch re-renders texts and the layout that depends on
 * their size. During a run, Mirror writes each log line to a timestamped file and posts it to the
 * on-screen log, while progress callbacks reach the UI through BeginInvoke. Smoke drives the form
 * through French, English, busy and cancelled states and saves screenshots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NitroBuilder
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Static because the static Field helper and the nested StageBar use these colours too.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(22, 23, 28), PanelColor = Color.FromArgb(34, 36, 44), FieldColor = Color.FromArgb(25, 26, 33), Light = Color.FromArgb(241, 238, 232), Muted = Color.FromArgb(181, 181, 191), Orange = Color.FromArgb(255, 150, 56), Gold = Color.FromArgb(242, 195, 114);
        /// <summary>
        /// Replayed in registration order by Translate; layoutHeader is added after the header
        /// labels, so it measures their new texts.
        /// </summary>
        readonly List<Action> translations = new List<Action>();
        readonly TextBox ipa = Field(), destination = Field();
        readonly RichTextBox log = new RichTextBox();
        readonly Label status = new Label(), counter = new Label();
        readonly StageBar progress = new StageBar();
        Button language, apk, cancel, copyLog;
        readonly TableLayoutPanel grid = new TableLayoutPanel();
        /// <summary>
        /// The starting language follows the UI culture's two-letter code; any culture other than
        /// "fr" starts in English.
        /// </summary>
        bool french = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr";
        /// <summary>
        /// Both versions of the last status are kept so Translate can show it again in the other
        /// language; currentJournal is the current run's log file, which CopyLog reads.
        /// </summary>
        string currentFr = "Prêt", currentEn = "Ready", currentJournal;
        /// <summary>
        /// Non-null only while a StartAction run is active, so null means idle.
        /// </summary>
        CancellationTokenSource cancellation;

        internal MainForm()
        {
            Text = "Nitro Kart 2 Recomp Builder 1.1";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(900, 635); MinimumSize = new Size(750, 510);
            BackColor = Ink; ForeColor = Light; Font = new Font("Segoe UI", 10);
            // BuildInterface must come first, because Translate only applies the texts that
            // BuildInterface registered.
            BuildInterface(); Translate();
        }
        string T(string fr, string en) { return french ? fr : en; }
        /// <summary>
        /// Nothing is applied here; the control gets its text on the next Translate.
        /// </summary>
        void Bind(Control control, string fr, string en) { translations.Add(delegate { control.Text = T(fr, en); }); }
        static TextBox Field() { return new TextBox { Dock = DockStyle.Fill, BackColor = FieldColor, ForeColor = Light, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 4, 0, 4) }; }
        Label LabelOf(string fr, string en, Color color) { var label = new Label { AutoSize = true, ForeColor = color, Margin = new Padding(0, 0, 0, 5) }; Bind(label, fr, en); return label; }
        Button ButtonOf(string fr, string en, EventHandler click, bool primary = false) { var button = new AccessibleButton { FlatStyle = FlatStyle.Flat, AutoSize = true, Padding = new Padding(9, 3, 9, 3), Margin = new Padding(0, 0, 8, 4), Cursor = Cursors.Hand, ForeColor = primary ? Ink : Light, BackColor = primary ? Orange : PanelColor }; button.FlatAppearance.BorderColor = primary ? Orange : Color.FromArgb(77, 79, 88); button.Click += click; Bind(button, fr, en); return button; }
        /// <summary>
        /// When disabled, paints its own grey background, border and centred single-line text with
        /// ellipsis; when enabled, base painting is used.
        /// </summary>
        sealed class AccessibleButton : Button
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                if(Enabled) { base.OnPaint(e); return; }
                e.Graphics.Clear(Color.FromArgb(54, 56, 64));
                // Math.Max keeps the border size non-negative when the button has no width or
                // height.
                using(var border = new Pen(Color.FromArgb(112, 114, 124))) e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.FromArgb(203, 203, 210), TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
        void BuildInterface()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 126, BackColor = FieldColor };
            var title = new Label { AutoSize = true, Text = "NITRO KART 2   /   RECOMP BUILDER", Font = new Font("Segoe UI Semibold", 22), ForeColor = Light };
            var subtitle = LabelOf("Générateur Windows 1.1", "Windows Builder 1.1", Gold);
            language = ButtonOf("English", "Français", delegate { french = !french; Translate(); }); language.AutoSize = true; language.MinimumSize = new Size(98, 36);
            Action layoutHeader=delegate
            {
                // Spacing scales with DPI: at 96 DPI padding is 25 and gap 9; at 120 DPI they
                // become 31 and 11.
                // The DPI is read from the header's Graphics, as the Paint handler does, because
                // Control.DeviceDpi is missing from Mono's Windows Forms.
                float dpi; using(var screen=header.CreateGraphics()) dpi=screen.DpiX;
                int padding=Math.Max(20,(int)Math.Round(25*dpi/96.0));
                int gap=Math.Max(8,(int)Math.Round(9*dpi/96.0));
                float titleSize=22; int usable=Math.Max(1,header.ClientSize.Width-padding*2);
                // Steps the title down by 0.5 pt from 22 until it fits the usable width; if
                // nothing above 11 fits, the loop ends at 11 without measuring it.
                using(var measure=header.CreateGraphics()) for(; titleSize>11f; titleSize-=.5f)
                {
                    using(var probe=new Font("Segoe UI Semibold",titleSize)) if(TextRenderer.MeasureText(measure,title.Text,probe).Width<=usable) break;
                }
                // The font is only replaced when the size changed, and the old font is disposed,
                // so repeated resizes do not pile up fonts.
                if(Math.Abs(title.Font.Size-titleSize)>.01f){ var previous=title.Font; title.Font=new Font("Segoe UI Semibold",titleSize); previous.Dispose(); }
                title.Location=new Point(padding,gap); subtitle.Location=new Point(padding+4,title.Bottom+gap);
                // Right-aligned but never left of the padding, and vertically centred on the
                // subtitle.
                language.Location=new Point(Math.Max(padding,header.ClientSize.Width-language.Width-padding),subtitle.Top+Math.Max(0,(subtitle.Height-language.Height)/2));
                // Setting Height raises SizeChanged, which calls layoutHeader again; the
                // inequality check ends that recursion once the height is stable.
                int required=Math.Max(subtitle.Bottom,language.Bottom)+gap+3; if(header.Height!=required) header.Height=required;
            };
            header.SizeChanged += delegate{ layoutHeader(); }; language.SizeChanged += delegate{ layoutHeader(); };
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                // Cell size scales with DPI, for example 15 px at 96 DPI and 19 px at 120 DPI.
                int width = header.ClientSize.Width; int stone = Math.Max(1, (int)Math.Round(15 * e.Graphics.DpiX / 96.0));
                int end = width - Math.Max(10, stone / 2);
                // At most 15 columns are drawn, ending at end; start keeps them right of the
                // title.
                int start = Math.Max(title.Right + stone, end - stone * 15);
                for (int row = 0; row < 4; row++)
                for (int column = 0; column < 15; column++)
                {
                    // Column 0 lands at end minus 15 cells and column 14 at end minus one cell;
                    // columns left of start are skipped.
                    int x = end - (15 - column) * stone;
                    if (x < start) continue;
                    // Alternating by row plus column parity gives a checkerboard.
                    Color color = (column + row) % 2 == 0 ? Color.FromArgb(79, 52, 41) : Color.FromArgb(40, 36, 38);
                    using (var brush = new SolidBrush(color)) e.Graphics.FillRectangle(brush, x, row * stone, stone, stone);
                }
                using (var pen = new Pen(Orange, 2))
                    e.Graphics.DrawLine(pen, 0, header.ClientSize.Height - 2, width, header.ClientSize.Height - 2);
            };
            header.Controls.Add(title); header.Controls.Add(subtitle); header.Controls.Add(language); language.BringToFront();
            // The header is laid out when its handle is created, when the form is first shown, and
            // on each Translate.
            header.HandleCreated += delegate{ layoutHeader(); }; Shown += delegate{ layoutHeader(); }; translations.Add(layoutHeader);

            var scroll = new Panel { Dock = DockStyle.Fill, BackColor = Ink, AutoScroll = true, Padding = new Padding(24, 15, 23, 8) };
            grid.Dock = DockStyle.Top; grid.AutoSize = true; grid.AutoSizeMode = AutoSizeMode.GrowAndShrink; grid.ColumnCount = 1; grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            scroll.Controls.Add(grid);
            Controls.Add(scroll); Controls.Add(header);

            AddHeading("Fichiers et dossiers", "Files and folders");
            // Browsing is refused during a run, matching the read-only path fields.
            AddPath(ipa, "IPA Nitro Kart 2 v1.0.5", "Nitro Kart 2 v1.0.5 IPA", delegate { if(cancellation == null) ChooseFile(ipa, "IPA (*.ipa)|*.ipa"); });
            AddPath(destination, "Dossier de destination", "Output folder", delegate { if(cancellation == null) ChooseFolder(destination); });
            destination.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NitroKart2 Builder");
            // Only the IPA field is checked here; StartAction checks the destination itself.
            apk=ButtonOf("Générer l’APK Android 2.1", "Build Android APK 2.1", async delegate{ var input=ipa.Text.Trim(); if(input.Length==0){ SetStatus("Sélectionnez l’IPA 1.0.5.","Select the 1.0.5 IPA."); return; } await StartAction(delegate(string output,Run run){ return Game.Build(input,output,run,false); }); }, true);
            cancel=ButtonOf("Annuler", "Cancel", delegate { CancelAction(); });
            copyLog=ButtonOf("Copier le journal", "Copy log", delegate { CopyLog(); });
            copyLog.Enabled=false;
            // The log is cleared at the start of each run, which disables Copy log until new text
            // arrives.
            log.TextChanged+=delegate{ copyLog.Enabled=log.TextLength>0; };
            apk.Font = new Font("Segoe UI Semibold", 12); apk.Padding = new Padding(18, 8, 18, 8); apk.Margin = new Padding(0, 0, 8, 12);
            // The cancel button stays hidden and disabled until StartAction shows it.
            var buttons=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=false,Margin=new Padding(0)}; cancel.Enabled=false; cancel.Visible=false;
            buttons.Controls.Add(apk); buttons.Controls.Add(cancel); buttons.Controls.Add(copyLog); Add(buttons);
            var note=LabelOf("Les dépendances sont préparées automatiquement si nécessaire.", "Dependencies are prepared automatically when needed.", Muted);
            note.Margin=new Padding(0,0,0,12); Add(note);
            var statusRow=new TableLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,ColumnCount=2,Margin=new Padding(0,0,0,3)};
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            status.AutoSize=true; status.ForeColor=Gold; status.Margin=new Padding(0); counter.AutoSize=true; counter.ForeColor=Muted; counter.Margin=new Padding(0);
            statusRow.Controls.Add(status,0,0); statusRow.Controls.Add(counter,1,0); Add(statusRow);
            progress.Dock = DockStyle.Fill; progress.Height = 12; progress.Maximum = 1; progress.Margin = new Padding(0, 0, 0, 7); Add(progress);
            Add(LabelOf("Journal", "Log", Light));
            log.Height = 205; log.Dock = DockStyle.Fill; log.Margin = new Padding(0); log.BackColor = FieldColor; log.ForeColor = Light; log.Font = new Font("Consolas", 9); log.DetectUrls = false; log.ReadOnly = true; log.WordWrap = false; log.BorderStyle = BorderStyle.FixedSingle;
            Add(log);
            // Closing during a run is refused and becomes a cancel request; the window must be
            // closed again after the run ends.
            FormClosing += delegate(object sender, FormClosingEventArgs e){ if(cancellation!=null){ e.Cancel=true; CancelAction(); } };
        }
        void AddHeading(string fr, string en) { var label = LabelOf(fr, en, Gold); label.Font = new Font("Segoe UI Semibold", 11); label.Margin = new Padding(0, 0, 0, 4); Add(label); }
        void AddPath(TextBox field, string fr, string en, Action browse)
        {
            var row = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, AutoSize = false, Dock = DockStyle.Fill, BackColor = PanelColor, Padding = new Padding(10, 4, 6, 3), Margin = new Padding(0, 0, 0, 4) };
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize)); row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var label = LabelOf(fr, en, Light); label.Anchor = AnchorStyles.Left; label.Margin = new Padding(0, 0, 6, 0);
            var button = ButtonOf("Parcourir…", "Browse…", delegate { browse(); });
            button.Margin = new Padding(8, 0, 0, 0);
            row.Controls.Add(label, 0, 0); row.Controls.Add(field, 1, 0); row.Controls.Add(button, 2, 0);
            translations.Add(delegate { field.AccessibleName = T(fr, en); });
            // The row does not auto-size, so its height is recomputed on each Translate from the
            // tallest child plus padding and 4 px.
            translations.Add(delegate { row.Height = Math.Max(label.PreferredHeight, Math.Max(field.PreferredHeight, button.PreferredSize.Height)) + row.Padding.Vertical + 4; });
            Add(row);
        }
        /// <summary>
        /// RowCount++ yields the old count, so each control goes into a new auto-sized row at the
        /// bottom.
        /// </summary>
        void Add(Control control) { int row = grid.RowCount++; grid.RowStyles.Add(new RowStyle(SizeType.AutoSize)); grid.Controls.Add(control, 0, row); }
        /// <summary>
        /// Re-renders the remembered status, then reflows the grid because text widths changed.
        /// </summary>
        void Translate() { foreach (var action in translations) action(); status.Text = T(currentFr, currentEn); grid.PerformLayout(); }
        void SetStatus(string fr, string en) { currentFr = fr; currentEn = en; status.Text = T(fr, en); }
        void ChooseFile(TextBox field, string filter) { using (var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true, RestoreDirectory = true }) if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.FileName; }
        void ChooseFolder(TextBox field)
        {
            using (var dialog = new FolderBrowserDialog { ShowNewFolderButton = true })
            {
                if (Directory.Exists(field.Text)) dialog.SelectedPath = field.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) field.Text = dialog.SelectedPath;
            }
        }
        void CancelAction()
        {
            if(cancellation==null) return;
            // Cancel only signals the token; the run ends when the operation notices it, and the
            // finally block in StartAction restores the controls.
            cancel.Enabled=false; cancellation.Cancel(); SetStatus("Annulation en cours","Cancelling");
        }
        async Task StartAction(Func<string,Run,string> operation,string journalRoot=null)
        {
            // A second call while busy returns at once; journalRoot, when given, replaces the
            // destination field as the log folder.
            if (cancellation!=null) return; var path = journalRoot ?? destination.Text.Trim();
            if (path.Length == 0) { SetStatus("Sélectionnez une destination.", "Select an output folder."); return; }
            cancellation=new CancellationTokenSource();
            // Locks both path fields, shows the cancel button and drops the previous journal and
            // log before any work starts.
            var token=cancellation.Token; apk.Enabled = false; ipa.ReadOnly = destination.ReadOnly = true; cancel.Visible=true; cancel.Enabled=true; currentJournal=null; log.Clear(); counter.Text = ""; progress.Value=0; SetStatus("Préparation", "Preparing");
            // A snapshot of the language, so the worker's failure text does not depend on later
            // clicks on the language button.
            var localizedFrench=french;
            try
            {
                // If the token is already cancelled before the delegate starts, awaiting this
                // throws OperationCanceledException and no journal is created.
                await Task.Run(delegate
                {
                    // The name combines a UTC timestamp with 8 hex digits of a GUID; CreateNew
                    // below throws rather than overwrite an existing file.
                    Directory.CreateDirectory(path); var journal = Path.Combine(path, "NitroBuilder-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
                    // Set from the worker thread; CopyLog reads it on the UI thread.
                    currentJournal = journal;
                    // FileShare.Read lets CopyLog, which shares ReadWrite, read the file while it
                    // is still open for writing.
                    using (var writer = new StreamWriter(new FileStream(journal, FileMode.CreateNew, FileAccess.Write, FileShare.Read), Run.Utf8))
                    using (var mirror = new Mirror(writer, delegate(string message) { Post(new Action(delegate { Append(message); })); }))
                    {
                        var run=new Run(token,delegate(long done,long total,string fr,string en,bool bytes)
                        {
                            // Updates are dropped once cancellation is requested, so they cannot
                            // overwrite the "Cancelling" status. With done 5 and total 0, Maximum
                            // becomes 1 and Value becomes 1. In byte mode, counts are grouped,
                            // such as "1,048,576 / 2,097,152 B".
                            Post(new Action(delegate{ if(token.IsCancellationRequested) return; SetStatus(fr,en); progress.Maximum=Math.Max(total,1); progress.Value=Math.Min(done,progress.Maximum); counter.Text=bytes?string.Format("{0:N0} / {1:N0} B",done,total):done+" / "+total; }));
                        },mirror);
                        // The journal's first line is its own path.
                        run.Log(journal);
                        // Each outcome is written to the journal before the exception is rethrown,
                        // so the file records it even though the UI handles it separately.
                        try { run.Log("RESULT " + operation(path,run)); }
                        catch(OperationCanceledException) { run.Log("CANCELLED"); throw; }
                        catch(Exception failure) { run.Log(Actions.Explain(failure,localizedFrench)); run.Log(failure.ToString()); throw; }
                    }
                }, token);
                // Reached only when the operation returned normally.
                SetStatus("Terminé", "Finished"); progress.Value = progress.Maximum;
            }
            catch (OperationCanceledException) { SetStatus("Annulé", "Cancelled"); }
            catch (Exception e) { SetStatus("Échec", "Failed"); Append(Actions.Explain(e, french)); }
            finally { cancellation.Dispose(); cancellation=null; apk.Enabled = true; ipa.ReadOnly = destination.ReadOnly = false; cancel.Enabled=false; cancel.Visible=false; }
        }
        /// <summary>
        /// Calls are dropped when the form is disposed or has no handle yet; BeginInvoke queues
        /// them without blocking the worker.
        /// </summary>
        void Post(Action call) { if (!IsDisposed && IsHandleCreated) BeginInvoke(call); }
        void CopyLog()
        {
            try
            {
                // The journal file is preferred because Append trims the on-screen log; the box
                // text is used only when there is no journal file. FileShare.ReadWrite lets it open
                // while the run's writer still holds the file; Run.Log flushes each line.
                var text=log.Text;
                if(currentJournal!=null&&File.Exists(currentJournal)) using(var reader=new StreamReader(new FileStream(currentJournal,FileMode.Open,FileAccess.Read,FileShare.ReadWrite),Run.Utf8)) text=reader.ReadToEnd();
                if(text.Length==0) return;
                Clipboard.SetText(text); SetStatus("Journal copié","Log copied");
            }
            catch(IOException){ SetStatus("Impossible de copier le journal","Could not copy the log"); }
            catch(UnauthorizedAccessException){ SetStatus("Impossible de copier le journal","Could not copy the log"); }
            catch(ExternalException){ SetStatus("Impossible de copier le journal","Could not copy the log"); }
        }
        /// <summary>
        /// Past 260,000 characters, the first 90,000 are deleted; for example, 260,100 becomes
        /// 170,100 before the new line is appended and the view scrolls to the end.
        /// </summary>
        void Append(string line) { if (log.TextLength > 260000) { log.Select(0, Math.Min(log.TextLength, 90000)); log.SelectedText = ""; } log.AppendText(line + Environment.NewLine); log.SelectionStart = log.TextLength; log.ScrollToCaret(); }
        /// <summary>
        /// Only WriteLine(string) and Flush are overridden; each WriteLine goes to the file first,
        /// then to show.
        /// </summary>
        sealed class Mirror : TextWriter
        {
            readonly TextWriter file; readonly Action<string> show;
            internal Mirror(TextWriter file, Action<string> show) { this.file = file; this.show = show; }
            public override Encoding Encoding { get { return Run.Utf8; } }
            public override void WriteLine(string value) { file.WriteLine(value); show(value); }
            public override void Flush() { file.Flush(); }
        }
        internal async Task Smoke(string path)
        {
            // Forces French whatever the UI culture, so the text checks below are fixed.
            destination.Clear(); french=true; Translate();
            if(cancel.Visible||copyLog.Enabled||apk.Text!="Générer l’APK Android 2.1"||copyLog.Text!="Copier le journal") throw new InvalidOperationException("French initial controls are incorrect.");
            // The language button must sit fully inside the header's client area after layout.
            if(language.Visible&&language.Parent.ClientRectangle.Contains(language.Bounds)){}else throw new InvalidOperationException("Language selector is outside the header.");
            CaptureWindow(path);
            language.PerformClick();
            if(french||language.Text!="Français"||apk.Text!="Build Android APK 2.1"||copyLog.Text!="Copy log"||ipa.AccessibleName.IndexOf("IPA",StringComparison.Ordinal)<0) throw new InvalidOperationException("Language switch failed.");
            CaptureWindow(Path.ChangeExtension(path,".en.png"));
            destination.Text=Path.Combine(Path.GetDirectoryName(path),"ui-operation");
            // Not awaited yet: StartAction runs synchronously up to its first await, so the busy
            // state can be checked right away.
            var running=StartAction(delegate(string output,Run run){ Thread.Sleep(300); return "ok"; });
            if(!cancel.Visible||!cancel.Enabled||apk.Enabled) throw new InvalidOperationException("Busy controls are incorrect.");
            CaptureWindow(Path.ChangeExtension(path,".busy.png"));
            await running;
            if(cancel.Visible||!apk.Enabled||!copyLog.Enabled) throw new InvalidOperationException("Idle controls were not restored.");
            // The sleep gives the cancel click time to land, and the token check then ends the run
            // as cancelled; "Cancelled" is expected in English because the language was switched.
            var cancelling=StartAction(delegate(string output,Run run){ Thread.Sleep(300); run.Token.ThrowIfCancellationRequested(); return "unexpected"; });
            if(!cancel.Visible||!cancel.Enabled) throw new InvalidOperationException("Cancel action unavailable.");
            cancel.PerformClick(); await cancelling;
            if(cancel.Visible||!apk.Enabled||status.Text!="Cancelled") throw new InvalidOperationException("Cancellation did not restore idle controls.");
        }
        void CaptureWindow(string path)
        {
            PerformLayout(); Refresh();
            // Draws the whole window, including its frame, into a PNG at the given path.
            using(var bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));bitmap.Save(path,ImageFormat.Png);}
        }
        sealed class StageBar : Control
        {
            /// <summary>
            /// Maximum starts at 1, so the fill ratio has a non-zero divisor before the form sets a
            /// real maximum.
            /// </summary>
            long value,maximum=1;
            internal StageBar(){AccessibleRole=AccessibleRole.ProgressBar;DoubleBuffered=true;}
            internal long Maximum{get{return maximum;}set{maximum=value;Invalidate();}}
            /// <summary>
            /// Exposes progress to accessibility tools, for example "3 / 10".
            /// </summary>
            internal long Value{get{return value;}set{this.value=value;AccessibleDescription=value+" / "+maximum;Invalidate();}}
            protected override void OnPaint(PaintEventArgs e)
            {
                using(var empty=new SolidBrush(Color.FromArgb(52,54,64)))e.Graphics.FillRectangle(empty,ClientRectangle);
                // The fill is proportional: at width 400, value 3 and maximum 10 it is 120 px
                // wide.
                using(var fill=new SolidBrush(Orange))e.Graphics.FillRectangle(fill,0,0,Width*(float)value/maximum,Height);
            }
        }
    }
}
