/*
 * Runs a search-history scan off the UI thread and shows what it found in a tree. Scan starts the
 * BackgroundWorker, whose DoWork builds a SearchHistory around that same worker, fills it with
 * GetItems and hands it back as the result. RunWorkerCompleted then runs on the UI thread, adds
 * one node with a child per item and swaps the buttons back. Stop only calls CancelAsync. Only one
 * of the two buttons is enabled at a time.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AV.Buttons;
using AV.History;

namespace AV
{
    /// <summary>
    /// The main window: a scan of the search history on a background worker, a button that
    /// cancels it, and the items found under the scanner's name.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// CancelAsync throws InvalidOperationException unless WorkerSupportsCancellation is true.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker { WorkerSupportsCancellation = true };
        private readonly ImageButton _scanButton = new ImageButton();
        private readonly CircularImageButton _cancelButton = new CircularImageButton();
        private readonly TreeView _results = new TreeView();

        public MainForm()
        {
            Text = "AV";
            ClientSize = new Size(640, 400);
            ForeColor = Skin.GlobalTextColor;

            SetImages(_scanButton);
            _scanButton.Text = "Scan";
            _scanButton.Bounds = new Rectangle(12, 12, 120, 36);
            _scanButton.Click += (sender, e) => StartScan();

            SetImages(_cancelButton);
            _cancelButton.Text = "Stop";
            _cancelButton.Bounds = new Rectangle(144, 12, 60, 36);
            _cancelButton.Enabled = false;
            _cancelButton.Click += (sender, e) => _worker.CancelAsync();

            _results.Bounds = new Rectangle(12, 60, 616, 328);
            _results.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            _worker.DoWork += (sender, e) =>
            {
                var scanner = new SearchHistory(_worker);
                scanner.GetItems();
                // The scanner itself is the result, so RunWorkerCompleted can read both its name
                // and its items.
                e.Result = scanner;
            };
            _worker.RunWorkerCompleted += (sender, e) => ShowItems((ScannerBase)e.Result);

            Controls.AddRange(new Control[] { _scanButton, _cancelButton, _results });
        }

        private void StartScan()
        {
            // RunWorkerAsync throws if the worker is still busy, so a second click during a scan
            // is ignored.
            if (_worker.IsBusy)
            {
                return;
            }

            // Results from the previous run are cleared before a new one starts.
            _results.Nodes.Clear();
            _scanButton.Enabled = false;
            _cancelButton.Enabled = true;
            _worker.RunWorkerAsync();
        }

        private void ShowItems(ScannerBase scanner)
        {
            TreeNode node = _results.Nodes.Add(scanner.ScannerName());
            foreach (string item in scanner.Items)
            {
                node.Nodes.Add(item);
            }
            node.Expand();

            _scanButton.Enabled = true;
            _cancelButton.Enabled = false;
        }

        /// <summary>
        /// Gives all four button states a solid 8x8 image taken from a Skin color, and shows the
        /// normal image first.
        /// </summary>
        private static void SetImages(ImageButton button)
        {
            button.ImageNormal = Placeholder(Skin.LinksTextColor);
            button.ImageTracking = Placeholder(Skin.ScrollBar.ThumbColor);
            button.ImagePressed = Placeholder(Skin.BorderColor);
            button.ImageDisabled = Placeholder(Skin.TabSettingsButton.TabSettingsColorDisabled);
            button.Image = button.ImageNormal;
        }

        /// <summary>
        /// The caller owns the returned bitmap. Only the Graphics used to fill it is disposed here.
        /// </summary>
        private static Image Placeholder(Color color)
        {
            var bitmap = new Bitmap(8, 8);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
            }
            return bitmap;
        }
    }
}
