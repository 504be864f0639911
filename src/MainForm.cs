/*
 * Builds the installer window: a folder box, a status label, four action buttons and a read-only
 * log. Every button goes through one handler, which passes the chosen folder and a log writer to
 * an Install operation. After each click and each folder edit, the status line is recomputed from
 * Install.Detect. In uninstaller mode the folder is fixed to Install.SelfRoot and cannot be
 * changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TrYama
{
    // Kurulum / kaldırma penceresi: Install'un işlemlerini düğmelere bağlar; neyin reddedileceğine işlemler karar verir.
    internal class MainForm : Form
    {
        internal readonly ComboBox Folder = new ComboBox { Dock = DockStyle.Fill };
        internal readonly Label Status = new Label { Dock = DockStyle.Top, Height = 60, Padding = new Padding(6) };
        internal readonly TextBox Log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        internal readonly Button ApplyButton, ReportButton;

        public MainForm()
        {
            Text = Install.GameName + " Türkçe Yama";
            ClientSize = new Size(640, 420);
            // Kaldırıcı olarak çalışırken klasör kaldırıcının bulunduğu oyun klasörüdür; tarama ve gözatma yok.
            bool uninstaller = Install.RunningAsUninstaller();
            var browse = new Button { Text = "Gözat...", AutoSize = true, Enabled = !uninstaller };
            // Only an OK result writes the path, and that write raises TextChanged, which
            // refreshes the status.
            browse.Click += (s, e) => { using (var f = new FolderBrowserDialog()) if (f.ShowDialog(this) == DialogResult.OK) Folder.Text = f.SelectedPath; };
            var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.Controls.AddRange(new Control[] { new Label { Text = "Oyun klasörü:", AutoSize = true, Anchor = AnchorStyles.Left }, Folder, browse });
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            // Only Apply changes its caption in uninstaller mode; the other three buttons are the
            // same in both modes.
            ApplyButton = Add(buttons, uninstaller ? "Yeniden etkinleştir" : "Kur / Güncelle", Install.Apply);
            Add(buttons, "Devre dışı bırak", Install.Disable);
            Add(buttons, "Kaldır", Install.Uninstall);
            ReportButton = Add(buttons, "Rapor", (dir, log) => log(Install.Report(dir)));
            // Dock sırası sondan başa: üstte klasör, altında durum, düğmeler, kalan yer günlük.
            Controls.AddRange(new Control[] { Log, buttons, Status, top });
            // When the scan finds nothing, the box stays empty and no index is selected.
            if (uninstaller) { Folder.Text = Install.SelfRoot(); Folder.Enabled = false; }
            else { Folder.Items.AddRange(Install.Scan().ToArray()); if (Folder.Items.Count > 0) Folder.SelectedIndex = 0; }
            // This call is needed because the TextChanged handler is attached only on the next
            // line, so the initial selection above does not refresh the status by itself.
            RefreshStatus();
            Folder.TextChanged += (s, e) => RefreshStatus();
        }

        Button Add(FlowLayoutPanel panel, string text, Action<string, Action<string>> op)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) =>
            {
                // Any exception from an operation, including a refusal, becomes one log line
                // holding only its message. The status is refreshed whether or not the operation
                // threw.
                try { op(Folder.Text, Append); }
                catch (Exception ex) { Append(ex.Message); }
                RefreshStatus();
            };
            panel.Controls.Add(b);
            return b;
        }

        void Append(string line) { Log.AppendText(line + Environment.NewLine); }

        void RefreshStatus() { Status.Text = Install.Detect(Folder.Text).Message; }
    }
}
