/*
 * Modal dialog for the TSA login, password and URL and the signing certificate thumbprint. Setting
 * TSAParameters fills the TSA fields, or blanks and locks them when the configuration was
 * redirected. After the caller runs EditSettings and the user saves, TSAParameters holds an object
 * built from the fields, and UserParameters holds whatever the certificate buttons last set; the
 * caller reads both.
 */
using System.Windows;
using static KDirSign4Lib.Signer;

namespace KDirSign5Gui;

public partial class TSASettings
{
    private TsaParameters tsaParameters;

    public TsaParameters TSAParameters
    {
        get => tsaParameters;
        set {
            tsaParameters = value;
            // One assignment locks or unlocks all three TSA fields together.
            txtUser.IsEnabled = txtPassword.IsEnabled = txtUrl.IsEnabled = !tsaParameters.WasRedirected;
            if (tsaParameters.WasRedirected)
            {
                txtUser.Text = "";
                txtPassword.Password = "";
                txtUrl.Text = "";
                lblTsaSettings.Content = "Nastavení TSA zablokované - použita sdílená konfigurace";
            }
            else
            {
                txtUser.Text = tsaParameters.Username;
                txtPassword.Password = tsaParameters.Password;
                txtUrl.Text = tsaParameters.Url;
                lblTsaSettings.Content = "Nastavení TSA: ";
            }
        }
    }

    private UserParameters userParameters;

    public UserParameters UserParameters
    {
        get => userParameters;
        set
        {
            userParameters = value;
            txtCert.Text = value.Thumbprint;
        }
    }

    public TSASettings()
    {
        InitializeComponent();
    }

    public TSASettings(TsaParameters tsa, UserParameters user) : this()
    {
        TSAParameters = tsa;
        UserParameters = user;
    }

    public void EditSettings()
    {
        ShowDialog();
        if (DialogResult == true)
        {
            if (!tsaParameters.WasRedirected)
            {
                // Builds the new object only after a confirmed save; on cancel the object passed
                // in stays.
                tsaParameters = new TsaParameters(txtUser.Text, txtPassword.Password, txtUrl.Text, false);
            }
        }
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void btnSelectCert_Click(object sender, RoutedEventArgs e)
    {
        var cert = KDirSign4Lib.Signer.pickCert();
        if (cert != null)
        {
            // Only the thumbprint is kept, and only when a certificate was actually picked.
            userParameters = new UserParameters(cert.Thumbprint);
            txtCert.Text = cert.Thumbprint;
        }
    }

    private void btnResetCert_Click(object sender, RoutedEventArgs e)
    {
        // An empty thumbprint leaves the certificate to be picked at signing time.
        userParameters = new UserParameters("");
        txtCert.Text = "";
    }
}
