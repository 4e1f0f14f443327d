/*
 * Hashes a chosen folder on a background worker and signs the files the user keeps selected. The
 * worker's progress reports carry either log text or FileHash entries, which progressChanged
 * routes to the log box or to the files list shown in lvFiles. selectedCache holds the folder last
 * chosen for hashing, and the path box's TextChanged handler enables signing only while the box
 * matches it. Signing runs in a fixed order: build a protocol from the included entries, sign it,
 * then timestamp the resulting .p7s file and save the response as .p7s.tsr, with the active
 * controls disabled meanwhile.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using static KDirSign4Lib.Signer;
using static KDirSign4Lib.Tools;
using static KDirSign4Lib.Verifier;
using Key = System.Windows.Input.Key;

namespace KDirSign5Gui;

public partial class MainWindow
{
    /// <summary>
    /// Filled one entry at a time from worker reports and cleared at the start of every hash run;
    /// signing uses only entries whose Include is set.
    /// </summary>
    private ObservableCollection<FileHash> files = new ObservableCollection<FileHash>();
    /// <summary>
    /// Replaced from the settings dialog only when the loaded configuration was not redirected.
    /// </summary>
    private TsaParameters tsaConfig;
    private UserParameters userConfig;
    /// <summary>
    /// Starts as an empty string, not null, because selectedDir_TextChanged calls ToLowerInvariant
    /// on it.
    /// </summary>
    private string selectedCache = "";
    /// <summary>
    /// When true, CatchError also writes the exception's stack trace to the log.
    /// </summary>
    private bool debug = true;

    public MainWindow()
    {
        InitializeComponent();
        datePicker.SelectedDate = DateTime.Now;
        lvFiles.ItemsSource = files;
        tsaConfig = TsaParameters.Load();
        userConfig = UserParameters.Load();
        
        // Start dir from command line ?
        if (App.Current is App app && !String.IsNullOrWhiteSpace(app.Param) && System.IO.Directory.Exists(app.Param))
        {
            // The cache is set before the text so the TextChanged handler sees matching paths.
            selectedCache = app.Param;
            selectedDir.Text = selectedCache;
            StartHashingWorker();
        }
    }

    /// <summary>
    /// Chooses by the exact runtime type of UserState: a string goes to the log, a FileHash is
    /// added to the list, and anything else is dropped.
    /// </summary>
    private void progressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
    {
        if (e.UserState.GetType() == typeof(string))
        {
            AppendLog((string) e.UserState);
        }
        else if (e.UserState.GetType() == typeof(FileHash))
        {
            files.Add((FileHash) e.UserState);
        }
    }

    private void selectDir_Click(object sender, RoutedEventArgs e)
    {
        using var browser = new System.Windows.Forms.FolderBrowserDialog();
        // Opens the dialog at the folder last chosen.
        if (selectedCache != null) browser.SelectedPath = selectedCache;
        // The extension below makes this WPF window the owner of the Windows Forms dialog.
        if (browser.ShowDialog(this.GetIWin32Window()) == System.Windows.Forms.DialogResult.OK)
        {
            selectedCache = browser.SelectedPath;
            selectedDir.Text = selectedCache;
            StartHashingWorker();
        }
        else
        {
            // On cancel the list and the cached folder stay as they were.
            AppendLog("\nVýběr adresáře zrušen ... \n");
        }
    }

    private void SetActiveControlsEnabled(bool enabled)
    {
        selectDir.IsEnabled = evidenceNumber.IsEnabled = sign.IsEnabled = datePicker.IsEnabled = selectedDir.IsEnabled = refresh.IsEnabled = enabled;
    }

    /// <summary>
    /// Clears the list, locks the controls and hashes the folder named in the path box; the
    /// controls unlock only from the worker's completion handler.
    /// </summary>
    private void StartHashingWorker()
    {
        files.Clear();
        SetActiveControlsEnabled(false);
        var hashWorker = mkHashWorker(selectedDir.Text);
        hashWorker.ProgressChanged += progressChanged;
        hashWorker.RunWorkerCompleted += (sender, ea) => SetActiveControlsEnabled(true);
        hashWorker.RunWorkerAsync();
    }

    // Log manipulation

    public void AppendLog(string text)
    {
        logBox.AppendText(text);
        // Keeps the newest log line in view.
        logBox.ScrollToEnd();
    }

    public delegate void NoArgs();

    /// <summary>
    /// Logs the step message first, then runs the action through the overload below.
    /// </summary>
    public bool CatchError(string msg, Action thunk)
    {
        AppendLog(msg);
        return CatchError(thunk);
    }

    /// <summary>
    /// Returns true if the action threw, after logging the message, or false if it finished without
    /// an exception, so callers can stop at the first failed step.
    /// </summary>
    public bool CatchError(Action thunk)
    {
        try
        {
            thunk();
        }
        catch (Exception e)
        {
            logBox.AppendText("Došlo k chybě: " + e.Message + "\n");
            if (debug)
            {
                logBox.AppendText(e.StackTrace);
            }
            return true;
        }
        return false;
    }

    private void sign_Click(object sender, RoutedEventArgs e)
    {
        // Each signing attempt starts with an empty log.
        logBox.Text = "";

        // Evidence number
        if (string.IsNullOrWhiteSpace(evidenceNumber.Text))
        {
            AppendLog("Vyplňte číslo z evidence výsledků ...\n");
            return;
        }

        // TSA
        try
        {
            // The Uri constructor serves only as a check; a null or malformed URL throws and
            // signing stops.
            new Uri(tsaConfig.Url);
        }
        catch
        {
            AppendLog("Nevyplněná / nepoužitelá URL TSA: '" + tsaConfig.Url + "'");
            return;
        }
        // Missing credentials only warn; signing still goes on.
        if (string.IsNullOrWhiteSpace(tsaConfig.Username) || string.IsNullOrWhiteSpace(tsaConfig.Password))
        {
            AppendLog("Jméno a/nebo heslo prázdné, orazítkování pravděpodobně neprojde ...");
        }

        // Select Cert
        var cert = userConfig.GetOrPickCert();
        if (cert == null)
        {
            AppendLog("Žádný certifikát, nepodepisujeme ...\n");
            return;
        }

        // Every early return from here on unlocks the controls again.
        SetActiveControlsEnabled(false);
        bool error;
        // Set inside the protocol step and read by the two steps after it.
        string protocolFilename = null;

        // Build protocol
        error = CatchError("Vytváří se protokol\n", delegate
        {
            // Only entries with Include set go into the protocol, together with the folder path,
            // the certificate's simple name, the evidence number and the picked date; with no date
            // picked, SelectedDate.Value throws and CatchError stops the signing.
            protocolFilename = mkProtocol(files.Where(f => f.Include).ToArray(), 
                    selectedDir.Text, cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false), evidenceNumber.Text, datePicker.SelectedDate.Value);
        });
        if (error)
        {
            SetActiveControlsEnabled(true);
            return;
        }

        // Sign file
        error = CatchError("Vytváří se podpis\n", delegate
        {
            // The timestamp step reads the signature from protocolFilename plus ".p7s".
            signFile(protocolFilename, cert);
        });
        if (error)
        {
            SetActiveControlsEnabled(true);
            return;
        }

        // Timestamp signature
        CatchError("Žádáme o razítko\n", delegate
        {
            // Builds a 64-bit nonce from two non-negative 31-bit random values, the first shifted
            // 32 bits left; for example 1 and 2 give 4294967298.
            var challenge = ((long)System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue) << 32) + System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue);
            byte[] tsaResponse = getTimestamp(File.ReadAllBytes(protocolFilename + ".p7s"), challenge, tsaConfig);
            string tsaResponseFilename = protocolFilename + ".p7s.tsr";
            // The response is written before it is checked, so the .tsr file exists even if the
            // check below fails.
            File.WriteAllBytes(tsaResponseFilename, tsaResponse);
            AppendLog("Razítko zapsané, kontrola platnosti:\n");
            // A failed check is logged here and does not count as an error for CatchError.
            try
            {
                var token = getTimestampToken(tsaResponse);
                var tsaCert = getTSACert(token);
                // Warns when the TSA certificate ends less than five years after the stamp's
                // generation time; a certificate ending four years after GenTime triggers the
                // warning.
                if (token.TimeStampInfo.GenTime.AddYears(5) > tsaCert.NotAfter)
                {
                    AppendLog("\nVarování: Razítko nemá platnost min. 5 let !\n");
                }
                AppendLog("\nHotovo ;-)\n");
            }
            catch (Exception except)
            {
                AppendLog("\nDošlo k chybě: " + except.Message + "\n");
            }
        });
        // Unlocks the controls whatever the timestamp step returned.
        SetActiveControlsEnabled(true);
    }

    private void copyLogToClip_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(logBox.Text);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; anything else shows the no-drop cursor.
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            e.Effects = System.Windows.DragDropEffects.All;
        else
            e.Effects = System.Windows.DragDropEffects.None;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            string[] dirs = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
            // Rejects a drop of more than one item or of a single item that is not a directory.
            if (dirs.Length > 1 || !
                    System.IO.Directory.Exists(dirs[0]))
            {
                MessageBox.Show("Přetáhněte na okno aplikace přesne jeden adresář.", "Tohle nepůjde ...", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // A drop while a folder is still being hashed is ignored, as the locked controls are.
            else if (selectDir.IsEnabled)
            {
                selectedCache = dirs[0];
                selectedDir.Text = selectedCache;
                StartHashingWorker();
            }
        }

    }

    private void exit_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    private void settings_Click(object sender, RoutedEventArgs e)
    {
        // EditSettings shows the dialog modally and returns after it closes.
        var dlg = new TSASettings(tsaConfig, userConfig);
        dlg.EditSettings();
        if (dlg.DialogResult == true)
        {
            // A redirected TSA configuration is neither replaced nor saved; the user configuration
            // is saved after every confirmed dialog; a failed save is logged.
            if (!tsaConfig.WasRedirected)
            {
                tsaConfig = dlg.TSAParameters;
                CatchError(tsaConfig.Save);
            }
            userConfig = dlg.UserParameters;
            CatchError(userConfig.Save);
        }
    }

    private void selectedDir_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Compares paths ignoring case, so editing the box disables signing until a refresh or a
        // new folder choice brings the two back in line.
        sign.IsEnabled = selectedDir.Text.ToLowerInvariant() == selectedCache.ToLowerInvariant();
    }

    private void refresh_Click(object sender, RoutedEventArgs e)
    {
        // Only an existing folder becomes the cached folder and is hashed again.
        if (System.IO.Directory.Exists(selectedDir.Text))
        {
            selectedCache = selectedDir.Text;
            StartHashingWorker();
        }
        else
        {
            AppendLog("Špatná cesta, vyberte adresář / vyplňte cestku k existujícímu adresáři ...\n");
        }
    }

    private void selectedDir_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // refresh_Click ignores its arguments, so passing nulls is enough.
            refresh_Click(null, null);
        }
    }
}

public static class WPFExtensions
{
    /// <summary>
    /// Wraps the window handle behind the visual's HwndSource so Windows Forms dialogs can take a
    /// WPF window as owner; the visual must already be shown in a window.
    /// </summary>
    public static System.Windows.Forms.IWin32Window GetIWin32Window(this System.Windows.Media.Visual visual)
    {
        var source = System.Windows.PresentationSource.FromVisual(visual) as System.Windows.Interop.HwndSource;
        return new OldWindow(source.Handle);
    }

    /// <summary>
    /// Holds the handle and exposes it only through the explicit IWin32Window.Handle property.
    /// </summary>
    private class OldWindow : System.Windows.Forms.IWin32Window
    {
        private readonly IntPtr _handle;
        public OldWindow(IntPtr handle)
        {
            _handle = handle;
        }

        #region IWin32Window Members

        IntPtr System.Windows.Forms.IWin32Window.Handle
        {
            get { return _handle; }
        }

        #endregion

    }
}
