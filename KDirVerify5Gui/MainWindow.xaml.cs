/*
 * Runs directory verification in a WPF window and shows its progress as colored text. A directory
 * comes either from the startup argument or from a drag-and-drop onto the window, and either path
 * ends in HashDir. HashDir starts a background worker from Verifier and turns each progress report
 * into a styled line in the log. The _locked flag and the disabled print button keep a second run
 * or a print from starting until the worker completes.
 */
using KDirSign4Lib;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace KDirVerify5Gui
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set for the duration of a verification run; while true, Window_Drop ignores dropped
        /// items.
        /// </summary>
        bool _locked = false;

        public MainWindow() {
            InitializeComponent();
            this.AppendColoredText("\n\n\n" +
                "Přetáhněte adresář na okno programu ...\r", Brushes.Green, 15, true);
            var app = System.Windows.Application.Current as App;
            // The argument is used only if it names an existing directory; otherwise the window
            // just waits for a drop.
            if (!string.IsNullOrWhiteSpace(app.Param) && System.IO.Directory.Exists(app.Param)) {
                // The timer runs HashDir from the dispatcher loop after the constructor returns,
                // and stopping it inside Tick makes it fire exactly once.
                var timer = new System.Windows.Threading.DispatcherTimer {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                timer.Start();
                timer.Tick += (sender, args) => {
                    timer.Stop();
                    this.HashDir(app.Param);
                };
            }
        }

        private void AppendColoredText(string text, Brush brush = null, double? font_size = default(double?), bool center = false) {
            // An empty range at ContentEnd with Text assigned inserts the text at the end, so the
            // formatting below applies only to this new text.
            var tr = new TextRange(this.log_box.Document.ContentEnd, this.log_box.Document.ContentEnd) {
                Text = text
            };
            if (brush is null) brush = Brushes.Black;
            tr.ApplyPropertyValue(Block.TextAlignmentProperty, center ? TextAlignment.Center : TextAlignment.Left);
            tr.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
            if (font_size != null) {
                tr.ApplyPropertyValue(FontSizeProperty, font_size.Value);
            }
        }

        private void PrintCommand() {
            var pd = new System.Windows.Controls.PrintDialog();
            if (pd.ShowDialog() == true) {
                var pc = pd.PrintQueue.GetPrintCapabilities();
                if (pc.PageImageableArea is null) throw new Exception("Failed to load printer settings.");
                // A XAML round trip clones the document, so the print page settings below never
                // change the on-screen layout.
                var fd2 = System.Windows.Markup.XamlReader.Parse(System.Windows.Markup.XamlWriter.Save(this.flow_doc)) as FlowDocument;
                fd2.PagePadding = new Thickness(100, 100, 100, 100);
                // Page width covers the printable origin plus extent, e.g. origin 20 and extent
                // 500 give 520; ColumnWidth equal to it forces a single column.
                fd2.PageWidth = pc.PageImageableArea.ExtentWidth + pc.PageImageableArea.OriginWidth;
                fd2.ColumnWidth = fd2.PageWidth;
                var paginator = ((IDocumentPaginatorSource)fd2).DocumentPaginator;
                pd.PrintDocument(paginator, "KDirVerify");
            }
        }

        private void print_Click(object sender, RoutedEventArgs e) {
            this.PrintCommand();
        }

        private void Window_DragOver(object sender, System.Windows.DragEventArgs e) {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                e.Effects = System.Windows.DragDropEffects.Scroll | System.Windows.DragDropEffects.Copy | System.Windows.DragDropEffects.Move;
            else
                e.Effects = System.Windows.DragDropEffects.None;

            // Marking the event handled keeps the chosen effects from being overridden by other
            // handlers.
            e.Handled = true;
        }

        private void HashDir(string dir) {
            this._locked = true;
            this.print.IsEnabled = false;
            this.flow_doc.Blocks.Clear();

            // The second tuple item returned by mkVerifyWorker is not used here.
            var (worker, _) = Verifier.mkVerifyWorker(dir, true);
            worker.ProgressChanged += (_, ea) => {
                // Plain strings are logged in the default black; Verifier.Message values get a
                // size and a color from their kind.
                switch (ea.UserState) {
                    case string msg:
                        this.AppendColoredText(msg);
                        break;
                    case Verifier.Message msg: {
                            var err_txt = msg.Item3;
                            var size = msg.Item2.IsBigger ? 14 : 10;
                            // DarkMagenta stays as the color only when none of the four kinds
                            // matches.
                            var brush = Brushes.DarkMagenta;
                            if (msg.Item1.IsError) brush = Brushes.Red;
                            else if (msg.Item1.IsWarning) brush = Brushes.DarkOrange;
                            else if (msg.Item1.IsInfo) brush = Brushes.Black;
                            else if (msg.Item1.IsSuccess) brush = Brushes.Green;
                            this.AppendColoredText(err_txt, brush, size);
                            break;
                        }
                }
            };
            // Completion re-enables printing and accepting new drops, whatever the run's outcome.
            worker.RunWorkerCompleted += (_, ea) => {
                this.print.IsEnabled = true;
                this._locked = false;
            };
            worker.RunWorkerAsync();
        }

        private void Window_Drop(object sender, System.Windows.DragEventArgs e) {
            if (!this._locked) {
                if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) {
                    var paths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                    // Anything other than a single existing directory is rejected with a message
                    // and no run starts.
                    if (paths.Length > 1 || !System.IO.Directory.Exists(paths[0])) {
                        // Report error
                        System.Windows.MessageBox.Show(
                            "Přetáhněte na okno aplikace přesne jeden adresář.",
                            "Tohle nepůjde ...",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                        return;
                    }
                    this.HashDir(paths[0]);
                }
            }
        }
    }
}
