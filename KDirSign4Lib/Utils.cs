namespace KDirSign4Lib
{
    internal static class Utils
    {
        /// <summary>
        /// The secret that encrypts the stored settings; the same placeholder that CoreLib.Signer
        /// sets, not a real secret.
        /// </summary>
        internal static readonly string securedAsRequired = "<AES_SECRET_PLACEHOLDER>";
    }
}
