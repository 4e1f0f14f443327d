using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

using AES;
using Org.BouncyCastle.Crypto;
using Crypt = Org.BouncyCastle.Security;

namespace CoreLib {
    /// <summary>
    /// This class defines the KDir-Signer settings locations
    /// </summary>
    internal static class Signer {
        /// <summary>
        /// This variable contains the path of the TSA settings ini file.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly string TsaSettingsFile;

        /// <summary>
        /// This variable contains the path of the user settings ini file.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly string UserSettingsFile;

        /// <summary>
        /// Not assigned or read in this class.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int Mode;

        /// <summary>
        /// Runs once, before the first use of Signer, so the library secret is set and both paths
        /// are fixed before any caller reads them.
        /// </summary>
        static Signer() {
            KDirSign4Lib.Signer.AesCrypt.secureAsRequired = "<AES_SECRET_PLACEHOLDER>";
            KDirSign4Lib.Signer.AesCrypt.dd = 1;

            // The TSA settings always sit next to the program, whatever the marker file says.
            TsaSettingsFile = KDirSign4Lib.Signer.appDirFile("TSASettings.ini");
            string marker = KDirSign4Lib.Signer.appDirFile("usersettings_in_home.txt");
            // Only the marker file's existence counts; its contents are never read.
            if (File.Exists(marker)) {
                string homeDir = Path.Combine(
                    Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData),
                    "KDirSign"
                );
                // Creating the folder here means later writes of UserSettings.ini do not fail on a
                // missing directory; an existing folder is left as is.
                Directory.CreateDirectory (homeDir);
                UserSettingsFile = Path.Combine (homeDir, "UserSettings.ini");
            }
            else
                UserSettingsFile = KDirSign4Lib.Signer.appDirFile ("UserSettings.ini");
        }
    }
}
