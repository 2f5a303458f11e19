/*
 * Builds the main window of a disk and file wiping tool and drives one wipe job at a time. Four
 * panels share the same spot right of a side bar, and Show makes one of them visible. The disk
 * page lists disks from Catalog with their volumes beneath them. Each wipe action wraps its work
 * in a Job lambda and hands it to Run. Run checks the settings, asks for confirmation, opens a log
 * file and starts a worker thread. The worker stores progress in latest, which a 200 ms timer
 * shows, then posts Finished back to the UI thread, which keeps the result in last for the PDF
 * certificate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TotalDelete
{
    /// <summary>
    /// The main window: a page per kind of target, the settings, and one run page that shows the
    /// progress and the result of whichever job was started.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// A job fills the certificate's Bytes, Success and Details; the run fills the rest.
        /// </summary>
        delegate void Job(Settings options, CancellationToken cancel, Action<ProgressInfo> progress, TextWriter log, string reportPath, CertificateData result);

        /// <summary>
        /// All four pages come from Page and sit at the same place, so only the Visible flag set by
        /// Show decides which one is seen.
        /// </summary>
        readonly Panel disksPage = Page(), filesPage = Page(), settingsPage = Page(), runPage = Page();
        /// <summary>
        /// Holds the side-bar buttons in the order they were added. AddPage uses the count to stack
        /// them, and Run disables them all for the length of a job so the run page cannot be left.
        /// </summary>
        readonly List<UiButton> navigation = new List<UiButton>();
        /// <summary>
        /// MultiSelect is off, and Selected also requires exactly one selected row. The wipe button
        /// handlers rely on that when they read SelectedItems[0].
        /// </summary>
        readonly ListView disks = new ListView { Location = new Point(24, 64), Size = new Size(672, 384), View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        /// <summary>
        /// Stays empty unless Catalog throws; RefreshDisks clears it first on every refresh.
        /// </summary>
        readonly Label catalogError = Caption("", 24, 454, 672, 36, 9f, Theme.Bad);
        readonly UiButton wipeDisk = new UiButton { Text = "Přepsat disk", Glyph = "disk", Danger = true, Enabled = false, Location = new Point(160, 496), Size = new Size(170, 40) };
        readonly UiButton wipeVolume = new UiButton { Text = "Přepsat oddíl", Glyph = "partition", Danger = true, Enabled = false, Location = new Point(342, 496), Size = new Size(170, 40) };
        readonly UiButton wipeFree = new UiButton { Text = "Volné místo", Glyph = "sparkle", Primary = true, Enabled = false, Location = new Point(524, 496), Size = new Size(172, 40) };
        /// <summary>
        /// Holds plain path strings. Finished casts each item back to string, and AddFiles and
        /// AddFolder skip a path that is already present.
        /// </summary>
        readonly ListBox chosen = new ListBox { Location = new Point(24, 64), Size = new Size(672, 400), SelectionMode = SelectionMode.MultiExtended, HorizontalScrollbar = true };
        /// <summary>
        /// The rows are 0 to 2. block is edited in KiB and reserve in MiB; ReadSettings turns both
        /// into bytes.
        /// </summary>
        readonly NumericUpDown passes = Number(0), block = Number(1), reserve = Number(2);
        readonly CheckBox continueOnError = Check(0, "Pokračovat přes vadné sektory (zapsat je do protokolu)");
        readonly CheckBox wipeMft = Check(1, "U volného místa NTFS vyčistit i volné záznamy MFT");
        readonly CheckBox secondRound = Check(2, "U volného místa druhé kolo zaplnění");
        readonly CheckBox trim = Check(3, "Po přepisu disku nebo oddílu poslat příkaz TRIM");
        readonly CheckBox firmwareErase = Check(4, "Po přepisu celého disku výmaz řadičem disku");
        readonly CheckBox logNames = Check(5, "Zapisovat do protokolu názvy souborů");
        readonly Label runTitle = new Label { Location = new Point(24, 20), Size = new Size(672, 56), Font = Theme.Font(14f), AutoEllipsis = true };
        readonly Label stage = Caption("", 24, 96, 560, 24, 10f, Theme.Muted);
        readonly Label percent = Caption("", 596, 96, 100, 24, 10f, Theme.Ink);
        readonly Meter meter = new Meter { Location = new Point(24, 126), Size = new Size(672, 24) };
        readonly UiButton stop = new UiButton { Text = "Zastavit", Glyph = "stop", Location = new Point(24, 168), Size = new Size(150, 40) };
        readonly Panel resultGlyph = new Panel { Location = new Point(24, 230), Size = new Size(48, 48), Visible = false };
        readonly Label result = Caption("", 88, 230, 608, 250, 10f, Theme.Ink);
        readonly UiButton certificate = new UiButton { Text = "Protokol o výmazu…", Glyph = "doc", Primary = true, Location = new Point(24, 496), Size = new Size(210, 40) };
        readonly UiButton back = new UiButton { Text = "Zpět", Location = new Point(246, 496), Size = new Size(120, 40) };
        /// <summary>
        /// This is a Windows Forms timer, so its Tick runs on the UI thread. That is why
        /// ShowProgress can touch the controls without Invoke. Run starts it and Finished stops it.
        /// </summary>
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 200 };
        /// <summary>
        /// The worker thread writes this and the timer reads it. Only the reference is swapped, so
        /// volatile is enough for the UI to see the newest object without a lock.
        /// </summary>
        volatile ProgressInfo latest;
        /// <summary>
        /// A new source is made for every run. The stop button cancels it, and the job receives its
        /// token.
        /// </summary>
        CancellationTokenSource cancel;
        /// <summary>
        /// Holds the certificate data of the last finished run and is null while a run is in
        /// progress. The result icon's Paint handler and SaveCertificate read it.
        /// </summary>
        CertificateData last;
        /// <summary>
        /// Passed by ref to CertificateDialog, so what was entered once is offered again on the
        /// next save.
        /// </summary>
        string provider = "";
        /// <summary>
        /// Set in Run before the worker starts and cleared in Finished. The FormClosing handler
        /// reads it.
        /// </summary>
        bool running;

        public MainForm()
        {
            Text = "TotalDelete — nenávratný výmaz dat";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(920, 560);
            Theme.Apply(this);

            Panel side = new Panel { Location = new Point(0, 0), Size = new Size(200, 560), BackColor = Theme.Surface };
            // Draws the mark in the 36 px square to the left of the title caption, which starts at
            // x 64.
            side.Paint += (sender, e) => Theme.Mark(e.Graphics, new Rectangle(20, 20, 36, 36));
            side.Controls.Add(Caption("TotalDelete", 64, 26, 130, 26, 12f, Theme.Ink));
            Controls.Add(side);
            // The order of these calls fixes the order of the side buttons at y 84, 132 and 180.
            AddPage(side, "Disky", "disk", disksPage);
            AddPage(side, "Soubory", "file", filesPage);
            AddPage(side, "Nastavení", "gear", settingsPage);

            disksPage.Controls.Add(Caption("Disky a oddíly", 24, 20, 672, 32, 14f, Theme.Ink));
            string[] columns = { "Název", "Velikost", "Jednotka", "Popisek", "Souborový systém", "Volné" };
            int[] widths = { 190, 90, 70, 100, 120, 80 };
            // columns and widths are parallel arrays. The widths add up to 650 px, inside the 672
            // px list.
            for (int i = 0; i < columns.Length; i++) disks.Columns.Add(columns[i], widths[i]);
            disks.SelectedIndexChanged += (sender, e) => Selected();
            UiButton refresh = new UiButton { Text = "Obnovit", Glyph = "refresh", Location = new Point(24, 496), Size = new Size(124, 40) };
            refresh.Click += (sender, e) => RefreshDisks();
            // The cast holds only because Selected enables each button just when the single
            // selected row carries a Tag of the matching type: a Disk for the disk button, a
            // VolumeItem for the other two.
            wipeDisk.Click += (sender, e) => WipeDisk((Disk)disks.SelectedItems[0].Tag);
            wipeVolume.Click += (sender, e) => WipeVolume((VolumeItem)disks.SelectedItems[0].Tag);
            wipeFree.Click += (sender, e) => WipeFree((VolumeItem)disks.SelectedItems[0].Tag);
            disksPage.Controls.AddRange(new Control[] { disks, catalogError, refresh, wipeDisk, wipeVolume, wipeFree });

            filesPage.Controls.Add(Caption("Soubory a složky ke skartaci", 24, 20, 672, 32, 14f, Theme.Ink));
            UiButton addFiles = new UiButton { Text = "Přidat soubory", Glyph = "plus", Location = new Point(24, 496), Size = new Size(160, 40) };
            UiButton addFolder = new UiButton { Text = "Přidat složku", Glyph = "folder", Location = new Point(196, 496), Size = new Size(160, 40) };
            UiButton remove = new UiButton { Text = "Odebrat", Glyph = "minus", Location = new Point(368, 496), Size = new Size(120, 40) };
            UiButton shred = new UiButton { Text = "Skartovat", Glyph = "trash", Danger = true, Location = new Point(526, 496), Size = new Size(170, 40) };
            addFiles.Click += (sender, e) => AddFiles();
            addFolder.Click += (sender, e) => AddFolder();
            // Walks the selected indices from the last to the first. Each RemoveAt then shifts
            // only rows after it, and the lower indices still to be removed stay valid.
            remove.Click += (sender, e) => { for (int i = chosen.SelectedIndices.Count - 1; i >= 0; i--) chosen.Items.RemoveAt(chosen.SelectedIndices[i]); };
            shred.Click += (sender, e) => Shred();
            filesPage.Controls.AddRange(new Control[] { chosen, addFiles, addFolder, remove, shred });

            settingsPage.Controls.Add(Caption("Nastavení", 24, 20, 672, 32, 14f, Theme.Ink));
            string[] numbers = { "Počet průchodů (1–7)", "Velikost bloku (KiB, násobek 4)", "Rezerva volného místa (MiB)" };
            for (int i = 0; i < numbers.Length; i++) settingsPage.Controls.Add(Caption(numbers[i], 24, 70 + i * 40, 300, 24, 10f, Theme.Ink));
            // The controls start from the values of a fresh Settings. The byte sizes are shown in
            // the page's units, so a BufferBytes of 262144 shows as 256.
            Settings defaults = new Settings();
            passes.Value = defaults.Passes;
            // Integer division drops any remainder below 1 KiB or 1 MiB; ReadSettings multiplies
            // back from the shown value.
            block.Value = defaults.BufferBytes / 1024;
            reserve.Value = defaults.ReserveBytes / (1024 * 1024);
            continueOnError.Checked = defaults.ContinueOnError;
            wipeMft.Checked = defaults.WipeMft;
            secondRound.Checked = defaults.SecondRound;
            trim.Checked = defaults.Trim;
            firmwareErase.Checked = defaults.FirmwareErase;
            logNames.Checked = defaults.LogNames;
            settingsPage.Controls.AddRange(new Control[] { passes, block, reserve, continueOnError, wipeMft, secondRound, trim, firmwareErase, logNames });

            // The icon shows "ok" in the good colour only when last exists and succeeded;
            // otherwise it draws "bad". Finished sets last before invalidating the panel, so the
            // repaint sees the new result.
            resultGlyph.Paint += (sender, e) => Icons.Draw(e.Graphics, last != null && last.Success ? "ok" : "bad", new Rectangle(0, 0, resultGlyph.Width - 1, resultGlyph.Height - 1), last != null && last.Success ? Theme.Good : Theme.Bad);
            // The button disables itself once it is clicked. The job sees the cancelled token, and
            // the OperationCanceledException it throws is turned into a failed result by the
            // worker.
            stop.Click += (sender, e) => { stop.Enabled = false; cancel.Cancel(); };
            certificate.Click += (sender, e) => SaveCertificate();
            // Always returns to the disk page, whichever page started the run.
            back.Click += (sender, e) => Show(disksPage);
            tick.Tick += (sender, e) => ShowProgress();
            runPage.Controls.AddRange(new Control[] { runTitle, stage, percent, meter, stop, resultGlyph, result, certificate, back });

            Controls.AddRange(new Control[] { disksPage, filesPage, settingsPage, runPage });
            FormClosing += (sender, e) =>
            {
                // Closing the window would end the worker thread in the middle of a write.
                if (!running) return;
                // Cancelling the close keeps the form open; the message asks for the run to be
                // stopped first.
                e.Cancel = true;
                MessageBox.Show(this, "Výmaz právě probíhá. Nejprve jej zastavte.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            // RefreshDisks runs after the page is shown and calls Selected, so every wipe button
            // starts disabled until a row is chosen.
            Show(disksPage);
            RefreshDisks();
            Theme.Finish(this);
        }

        /// <summary>
        /// Pages fill the 720 px to the right of the 200 px side bar, across the 920 px client
        /// area, and stay hidden until Show picks one.
        /// </summary>
        static Panel Page() { return new Panel { Location = new Point(200, 0), Size = new Size(720, 560), BackColor = Color.White, Visible = false }; }

        static Label Caption(string text, int x, int y, int width, int height, float size, Color color)
        {
            return new Label { Text = text, Location = new Point(x, y), Size = new Size(width, height), Font = Theme.Font(size), ForeColor = color };
        }

        /// <summary>Settings rows stand 40 px apart from y 68, and the check boxes 34 px apart from y 200.</summary>
        static NumericUpDown Number(int row) { return new NumericUpDown { Location = new Point(340, 68 + row * 40), Size = new Size(120, 26), Maximum = 1048576 }; }

        /// <summary>
        /// Rows 0 to 5 place the check boxes at y 200, 234 and so on up to 370.
        /// </summary>
        static CheckBox Check(int row, string text) { return new CheckBox { Text = text, Location = new Point(24, 200 + row * 34), Size = new Size(640, 26) }; }

        void AddPage(Panel side, string text, string glyph, Panel page)
        {
            // Reads the count before the button is added, so the first button lands at y 84, the
            // second at 132 and so on.
            UiButton button = new UiButton { Text = text, Glyph = glyph, Location = new Point(16, 84 + navigation.Count * 48), Size = new Size(168, 40) };
            button.Click += (sender, e) => Show(page);
            navigation.Add(button);
            side.Controls.Add(button);
        }

        void Show(Panel page)
        {
            // Compares references, so a panel that is not one of the four would leave every page
            // hidden.
            foreach (Panel p in new[] { disksPage, filesPage, settingsPage, runPage }) p.Visible = p == page;
        }

        /// <summary>Decimal units, as disk makers count: 16 000 000 000 B is 16,0 GB.</summary>
        static string SizeText(long bytes)
        {
            string[] units = { "B", "kB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            // Divides by 1000 until the value is below 1000 or the unit reaches TB. Larger sizes
            // therefore stay in TB, for example 1500,0 TB.
            while (value >= 1000 && unit < units.Length - 1) { value /= 1000; unit++; }
            // Bytes get no decimals, such as "999 B", and every larger unit gets one, so 1 234 567
            // becomes "1,2 MB". The separator follows the current culture.
            return (unit == 0 ? value.ToString("0") : value.ToString("0.0")) + " " + units[unit];
        }

        /// <summary>
        /// Used both in the confirmation text and as the certificate target line for a whole-disk
        /// wipe.
        /// </summary>
        static string DiskText(Disk disk) { return "Disk " + disk.Number + ": " + disk.Name + " (" + SizeText(disk.Size) + ")"; }

        static string VolumeText(VolumeItem volume)
        {
            // Leaves out an empty root and shows an empty label as "bez názvu". The Guid always
            // ends the text, so two volumes with the same label and size still read differently.
            return (volume.Root.Length > 0 ? volume.Root + " " : "") + (volume.Label.Length > 0 ? volume.Label : "bez názvu") + " · " + volume.FileSystem + " · " + SizeText(volume.Length) + " · " + volume.Guid;
        }

        void RefreshDisks()
        {
            // Clearing the items also clears the selection. The Selected call below therefore
            // disables all three wipe buttons, even if the catalog then fails.
            disks.Items.Clear();
            catalogError.Text = "";
            Selected();
            try
            {
                // Both lists are read before any row is added. If either call throws, the list
                // stays empty and only the error caption is filled.
                List<Disk> found = Catalog.Disks();
                List<VolumeItem> volumes = Catalog.Volumes();
                foreach (Disk disk in found)
                {
                    // A bold row tagged with the Disk comes first, then its volumes matched by
                    // DiskNumber, indented and tagged with the VolumeItem. A volume whose
                    // DiskNumber matches no listed disk gets no row. The free-space column is
                    // filled only for volumes that have a root.
                    disks.Items.Add(new ListViewItem(new[] { "Disk " + disk.Number + ": " + disk.Name, SizeText(disk.Size), "", "", "", "" }) { Tag = disk, Font = new Font(disks.Font, FontStyle.Bold) });
                    foreach (VolumeItem volume in volumes)
                        if (volume.DiskNumber == disk.Number)
                            disks.Items.Add(new ListViewItem(new[] { "      Oddíl", SizeText(volume.Length), volume.Root, volume.Label, volume.FileSystem, volume.Root.Length > 0 ? SizeText(volume.Free) : "" }) { Tag = volume });
                }
            }
            catch (Exception ex)
            {
                catalogError.Text = "Seznam disků nelze načíst: " + ex.Message;
            }
        }

        void Selected()
        {
            // Any selection other than exactly one row counts as nothing selected.
            object tag = disks.SelectedItems.Count == 1 ? disks.SelectedItems[0].Tag : null;
            VolumeItem volume = tag as VolumeItem;
            wipeDisk.Enabled = tag is Disk;
            wipeVolume.Enabled = volume != null;
            // A free-space wipe works through the volume's root path, so a volume without a mount
            // root cannot be chosen for it.
            wipeFree.Enabled = volume != null && volume.Root.Length > 0;
        }

        void WipeDisk(Disk disk)
        {
            Run("Přepis celého disku", new[] { DiskText(disk) },
                "Celý disk " + DiskText(disk) + " bude nenávratně přepsán včetně všech oddílů a jejich dat.",
                "Přepsat celý disk", (options, token, progress, log, reportPath, data) =>
                {
                    // The target is opened inside the job, so opening runs on the worker thread
                    // and any failure ends up in Run's catch. The using block keeps it open
                    // through the firmware erase and TRIM, which are called on the same target.
                    using (NativeTarget target = NativeTarget.WholeDisk(disk, options.BufferBytes, reportPath))
                    {
                        Describe(data, Engine.Overwrite(target, options, token, progress, log));
                        // A null answer from FirmwareErase is reported as done ("proveden"); any
                        // returned text is reported as it stands.
                        if (options.FirmwareErase) data.Details.Add("Výmaz řadičem disku: " + (target.FirmwareErase() ?? "proveden"));
                        if (options.Trim) data.Details.Add("TRIM: " + target.Trim());
                    }
                });
        }

        void WipeVolume(VolumeItem volume)
        {
            Run("Přepis oddílu", new[] { VolumeText(volume) },
                "Oddíl " + VolumeText(volume) + " bude nenávratně přepsán i se všemi soubory.",
                "Přepsat oddíl", (options, token, progress, log, reportPath, data) =>
                {
                    // A volume run offers TRIM but never the firmware erase, which applies to
                    // whole disks only.
                    using (NativeTarget target = NativeTarget.Volume(volume, options.BufferBytes, reportPath))
                    {
                        Describe(data, Engine.Overwrite(target, options, token, progress, log));
                        if (options.Trim) data.Details.Add("TRIM: " + target.Trim());
                    }
                });
        }

        void WipeFree(VolumeItem volume)
        {
            // The job captures only the root path string, which is used both for the message and
            // for the callbacks below.
            string root = volume.Root;
            Run("Výmaz volného místa", new[] { VolumeText(volume) },
                "Volné místo jednotky " + root + " bude zaplněno a přepsáno. Soubory na jednotce zůstanou.",
                "Vymazat volné místo", (options, token, progress, log, reportPath, data) =>
                    Describe(data, Engine.FreeSpace(root, options, token, progress, log,
                        path => NativeTarget.TempFile(path, options.BufferBytes), () => Native.Settle(root), () => Native.MftSize(root))));
        }

        void AddFiles()
        {
            // Contains compares the exact path strings, so only a path already listed in the same
            // spelling is skipped.
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true, Title = "Soubory ke skartaci" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    foreach (string path in dialog.FileNames) if (!chosen.Items.Contains(path)) chosen.Items.Add(path);
        }

        void AddFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Složka ke skartaci i s celým obsahem" })
                if (dialog.ShowDialog(this) == DialogResult.OK && !chosen.Items.Contains(dialog.SelectedPath)) chosen.Items.Add(dialog.SelectedPath);
        }

        void Shred()
        {
            // An empty list ends here, before any confirmation or log file.
            if (chosen.Items.Count == 0)
            {
                MessageBox.Show(this, "Nejprve přidejte soubory nebo složky ke skartaci.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The worker gets this array copy rather than the ListBox, which belongs to the UI
            // thread and can still change while the job runs.
            string[] paths = new string[chosen.Items.Count];
            chosen.Items.CopyTo(paths, 0);
            // The trailing true marks the targets as file names, so Run keeps them out of the log
            // unless LogNames is set.
            Run("Skartace souborů a složek", paths,
                "Vybrané položky (" + paths.Length + ") budou přepsány a odstraněny, složky i s celým obsahem.",
                "Skartovat", (options, token, progress, log, reportPath, data) =>
                {
                    ShredResult shred = Shredder.Shred(paths, options, token, progress, log);
                    data.Bytes = shred.Bytes;
                    // Success depends only on items that failed. Cloud-only or not-in-place items
                    // are reported in the details but do not turn the result into a failure.
                    data.Success = shred.Failed.Count == 0;
                    data.Details.Add("Souborů: " + shred.Files + ", složek: " + shred.Folders + ", odkazů: " + shred.Links + ", datových proudů: " + shred.Streams);
                    data.Details.Add("Přepsáno a ověřeno: " + SizeText(shred.Bytes) + " (" + shred.Bytes + " B)");
                    if (shred.CloudOnly > 0) data.Details.Add("Jen v cloudu, odstraněno bez přepisu: " + shred.CloudOnly);
                    if (shred.NotInPlace > 0) data.Details.Add("Komprimované, řídké nebo šifrované (přepis nemusel zasáhnout původní místo): " + shred.NotInPlace);
                    if (shred.CacheVerified > 0) data.Details.Add("Ověřeno přes mezipaměť systému: " + shred.CacheVerified);
                    if (shred.ForeignFileSystem > 0) data.Details.Add("Na jiném souborovém systému než NTFS, FAT a exFAT: " + shred.ForeignFileSystem);
                    foreach (string failure in shred.Failed) data.Details.Add("Selhalo: " + failure);
                }, true);
        }

        static void Describe(CertificateData data, WipeResult wiped)
        {
            data.Bytes = wiped.Bytes;
            // The run counts as successful only when not a single byte failed to be written or
            // verified.
            data.Success = wiped.FailedBytes == 0;
            // The size text shows the good bytes, while the parenthesis gives all bytes handled.
            // For example, Bytes 524288 with FailedBytes 65536 reads "458,8 kB (524288 B)".
            data.Details.Add("Přepsáno a ověřeno: " + SizeText(wiped.Bytes - wiped.FailedBytes) + " (" + wiped.Bytes + " B)");
            data.Details.Add("Nepřepsáno nebo neověřeno: " + wiped.FailedBytes + " B");
            data.Details.Add("Rozsah: " + wiped.Scope);
        }

        Settings ReadSettings()
        {
            // The block size is multiplied in int, and the reserve in long, so a reserve of 4096
            // MiB gives 4294967296 bytes. Run calls Validate on the result before anything starts.
            return new Settings
            {
                Passes = (int)passes.Value, BufferBytes = (int)block.Value * 1024, ReserveBytes = (long)reserve.Value * 1024 * 1024,
                ContinueOnError = continueOnError.Checked, WipeMft = wipeMft.Checked, SecondRound = secondRound.Checked,
                Trim = trim.Checked, FirmwareErase = firmwareErase.Checked, LogNames = logNames.Checked
            };
        }

        /// <summary>
        /// With 3 passes: "3 průchody: 2× náhodná data, poté nuly; ověření zpětným čtením nul; blok 4096 KiB".
        /// </summary>
        static string Method(Settings options)
        {
            // Czech plural: 2 to 4 passes take "průchody" and 5 or more take "průchodů". One pass
            // writes zeros only; otherwise the text counts passes minus one random rounds before
            // the zeros, so 5 passes gives "5 průchodů: 4× náhodná data, poté nuly".
            string count = options.Passes == 1 ? "1 průchod: nuly" : options.Passes + (options.Passes < 5 ? " průchody: " : " průchodů: ") + (options.Passes - 1) + "× náhodná data, poté nuly";
            // The block size is given in whole KiB of BufferBytes.
            return count + "; ověření zpětným čtením nul; blok " + options.BufferBytes / 1024 + " KiB";
        }

        /// <summary>
        /// Checks the settings, asks, then runs the job on a background thread with a log file of
        /// its own; the run page shows its progress until the result replaces it.
        /// </summary>
        void Run(string mode, string[] target, string question, string yesLabel, Job job, bool fileNames = false)
        {
            Settings options = ReadSettings();
            // Invalid settings end the run with their message before any confirmation, log or
            // state change.
            try { options.Validate(); }
            catch (ArgumentException ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A refusal returns here, before the log folder is touched.
            if (!ConfirmDialog.Ask(this, question + "\n\nData nebude možné obnovit.", yesLabel, 5)) return;
            DateTime started = DateTime.Now;
            // The version comes from the running assembly and also heads the log's first line.
            CertificateData data = new CertificateData { Mode = mode, Method = Method(options), Started = started, Version = typeof(MainForm).Assembly.GetName().Version.ToString() };
            data.Target.AddRange(target);
            StreamWriter log;
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TotalDelete");
                Directory.CreateDirectory(folder);
                // The log lands in a TotalDelete folder under Documents and is named after the
                // start time to the second. SaveCertificate names the PDF in the same way.
                data.Report = Path.Combine(folder, started.ToString("yyyy-MM-dd_HH-mm-ss") + ".log");
                // The writer now belongs to the worker, which disposes it in its finally block. If
                // creating it fails, the run ends before any UI state is changed.
                log = new StreamWriter(data.Report);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Protokol nelze vytvořit: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            log.WriteLine("TotalDelete " + data.Version + " · " + Environment.MachineName + " · " + Environment.UserName);
            log.WriteLine("Zahájeno: " + started.ToString("d. M. yyyy H:mm:ss"));
            log.WriteLine("Režim: " + mode);
            // When shredding without LogNames, only the count of items is written in place of the
            // paths.
            if (fileNames && !options.LogNames) log.WriteLine("Cíl: vybrané položky (" + target.Length + "), názvy se podle nastavení nezapisují");
            else foreach (string line in target) log.WriteLine("Cíl: " + line);
            log.WriteLine("Metoda: " + data.Method + (options.ContinueOnError ? "; pokračovat přes vadné sektory" : ""));
            // Flushing puts the header on disk before the job starts.
            log.Flush();

            // last is cleared so the result icon and the certificate cannot refer to the previous
            // run while this one is going.
            last = null;
            running = true;
            // Resetting latest keeps ShowProgress from showing the previous run's last report
            // until the new job reports.
            latest = null;
            cancel = new CancellationTokenSource();
            // With the side buttons off, the run page stays in front; together with running, this
            // keeps the window from being left or closed mid-run.
            foreach (UiButton button in navigation) button.Enabled = false;
            runTitle.Text = mode + "\n" + string.Join(", ", target);
            stage.Text = "Příprava…";
            percent.Text = "";
            meter.Value = 0;
            result.Text = "";
            // The result controls are hidden and the stop button is shown until Finished swaps
            // them back.
            resultGlyph.Visible = certificate.Visible = back.Visible = false;
            stop.Visible = stop.Enabled = true;
            Show(runPage);
            // The timer starts before the worker, so even the first progress report is picked up.
            tick.Start();
            Thread worker = new Thread(() =>
            {
                // Sleep is held off by the thread that asked for it, so the worker asks itself.
                Native.KeepAwake(true);
                // The progress callback only stores the reference. The UI reads it on the next
                // tick, so the job never waits for the UI thread.
                try { job(options, cancel.Token, progress => latest = progress, log, data.Report, data); }
                catch (OperationCanceledException) { data.Success = false; data.Details.Add("Výmaz byl přerušen uživatelem."); }
                catch (Exception ex)
                {
                    data.Success = false;
                    data.Details.Add("Chyba: " + ex.Message);
                    // The log gets the whole exception with its stack, while the details shown on
                    // screen carry only the message.
                    log.WriteLine(ex);
                }
                finally
                {
                    // The keep-awake request is undone on the same thread that made it, whatever
                    // way the job ended.
                    Native.KeepAwake(false);
                    // The finish time is set for failed and cancelled runs too, so the certificate
                    // always has both times.
                    data.Finished = DateTime.Now;
                    try
                    {
                        // The shredder has logged its counts already; the details name the failed files.
                        if (!fileNames || options.LogNames) foreach (string line in data.Details) log.WriteLine(line);
                        log.WriteLine("Výsledek: " + (data.Success ? "OK" : "NEÚSPĚCH") + " · dokončeno " + data.Finished.ToString("d. M. yyyy H:mm:ss"));
                        // Any error while writing or closing the log is swallowed, so the
                        // BeginInvoke below still runs and the UI always leaves the running state.
                        log.Dispose();
                    }
                    catch (Exception) { }
                    // BeginInvoke posts Finished to the UI thread without waiting, so the worker
                    // thread can end at once.
                    BeginInvoke(new Action(() => Finished(data)));
                }
            }) { IsBackground = true };
            // A background thread does not keep the process alive. The FormClosing handler is what
            // stops the window from closing while the job runs.
            worker.Start();
        }

        void ShowProgress()
        {
            // The volatile field is read once, so stage, meter and percent all come from the same
            // report.
            ProgressInfo progress = latest;
            if (progress == null) return;
            stage.Text = progress.Stage;
            // The meter counts in tenths of a percent: a fraction of 0.4567 sets 456 and shows
            // "45,7 %" (the separator follows the current culture).
            meter.Value = (int)(progress.Fraction * 1000);
            percent.Text = (progress.Fraction * 100).ToString("0.0") + " %";
        }

        void Finished(CertificateData data)
        {
            // After the timer stops, one last ShowProgress shows the final report, which the timer
            // may not have reached yet.
            tick.Stop();
            ShowProgress();
            running = false;
            last = data;
            foreach (UiButton button in navigation) button.Enabled = true;
            // Paths that no longer exist, because they were shredded, leave the list; items that
            // survived stay for another try.
            for (int i = chosen.Items.Count - 1; i >= 0; i--)
                if (!File.Exists((string)chosen.Items[i]) && !Directory.Exists((string)chosen.Items[i])) chosen.Items.RemoveAt(i);
            stop.Visible = false;
            // Only a successful run fills the meter; a failed one keeps the last progress shown.
            if (data.Success) meter.Value = 1000;
            stage.Text = data.Success ? "Hotovo" : "Nedokončeno";
            result.Text = (data.Success ? "Výmaz byl dokončen a ověřen." : "Výmaz NEBYL dokončen.") + "\n\n" + string.Join("\n", data.Details) + "\n\nProtokol: " + data.Report;
            result.ForeColor = data.Success ? Theme.Ink : Theme.Bad;
            resultGlyph.Visible = certificate.Visible = back.Visible = true;
            // Repaints the icon, whose Paint handler reads the new last.
            resultGlyph.Invalidate();
        }

        void SaveCertificate()
        {
            string customer, note;
            // Cancelling the dialog saves nothing. provider comes back updated and is kept for the
            // next certificate.
            if (!CertificateDialog.Ask(this, ref provider, out customer, out note)) return;
            // last is set, since the certificate button is visible only after Finished. The
            // suggested name uses the run's start time, like the log file.
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "Protokol-" + last.Started.ToString("yyyy-MM-dd_HH-mm-ss") + ".pdf" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Provider, customer and note are written into last itself, so each new save
                // replaces what the previous one entered.
                last.Provider = provider;
                last.Customer = customer;
                last.Note = note;
                // A failed save is shown in a message box and not thrown further.
                try { Certificate.SavePdf(dialog.FileName, last); }
                catch (Exception ex) { MessageBox.Show(this, "PDF nelze uložit: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
    }
}
