/*
 * Gives TsaParameters structural equality, ordering, hashing and a text form over its four fields,
 * and reads and writes it as an INI file with a TSA section. Load follows an encrypted Redirect
 * entry to another settings file, up to a depth limit, and turns any failure into empty settings,
 * so it returns an object instead of throwing. Save and WriteRedirect store the password or the
 * redirect path encrypted and base64-encoded through AesCrypt, whose methods all use one password
 * taken from Utils. DecryptFromBase64 reverses EncryptToBase64, so a value written by Save reads
 * back unchanged through Load.
 */
using System;
using System.Runtime;
using System.Text;
using AES;
using IniParser;
using IniParser.Model;

namespace KDirSign4Lib
{
    public static partial class Signer
    {
        public sealed partial class TsaParameters
        {
            public override String ToString()
            {
                // Formats this instance through F#'s printf with the "%+A" structured format.
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<TsaParameters, String>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<TsaParameters, String>, Microsoft.FSharp.Core.Unit, String, String, TsaParameters>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Orders by username, then password, then url, each compared ordinally, and last by
            /// redirected, where false sorts before true. Ordinal comparison puts a null string
            /// before any non-null one, and a null argument sorts below this instance, so the
            /// result is 1.
            /// </summary>
            public int CompareTo(TsaParameters obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        int i0 = String.CompareOrdinal(username, obj.username);
                        if (i0 != 0) return i0;
                        int i1 = String.CompareOrdinal(password, obj.password);
                        if (i1 != 0) return i1;
                        int i2 = String.CompareOrdinal(url, obj.url);
                        if (i2 != 0) return i2;
                        return System.Collections.Generic.Comparer<bool>.Default.Compare(redirected, obj.redirected);
                    }
                    else
                        return 1;
                }
                else
                    return obj == null ? 0 : -1;
            }

            /// <summary>
            /// The cast throws InvalidCastException when the argument is another type; null passes
            /// the cast and returns 1.
            /// </summary>
            public int CompareTo(Object obj)
            {
                return CompareTo((TsaParameters)obj);
            }

            /// <summary>
            /// The comparer argument is not used, so the order is the same as in
            /// CompareTo(TsaParameters).
            /// </summary>
            public int CompareTo(Object obj, System.Collections.IComparer comp)
            {
                TsaParameters o1 = (TsaParameters)obj;
                if (this != null)
                {
                    if (o1 != null)
                    {
                        int i0 = String.CompareOrdinal(username, o1.username);
                        if (i0 != 0) return i0;
                        int i1 = String.CompareOrdinal(password, o1.password);
                        if (i1 != 0) return i1;
                        int i2 = String.CompareOrdinal(url, o1.url);
                        if (i2 != 0) return i2;
                        return System.Collections.Generic.Comparer<bool>.Default.Compare(redirected, o1.redirected);
                    }
                    else
                        return 1;
                }
                else
                    return o1 == null ? 0 : -1;
            }

            /// <summary>
            /// The comparer argument is not used. Fields are folded in reverse order, redirected
            /// first and username last. Each step adds the field's hash to a shifted mix of the
            /// running value plus a fixed constant. A null string adds 0.
            /// </summary>
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    int i = 0;

                    i = -1640531527 + ((redirected ? 1 : 0) + ((i << 6) + (i >> 2)));
                    i = -1640531527 + ((url == null ? 0 : url.GetHashCode()) + ((i << 6) + (i >> 2)));
                    i = -1640531527 + ((password == null ? 0 : password.GetHashCode()) + ((i << 6) + (i >> 2)));
                    i = -1640531527 + ((username == null ? 0 : username.GetHashCode()) + ((i << 6) + (i >> 2)));

                    return i;
                }
                else
                    return 0;

            }

            public override int GetHashCode()
            {
                // Uses the same field hash as the structural overload, so instances that are equal
                // under Equals get the same hash.
                return GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Equal only when the argument is a TsaParameters whose four fields all match; strings
            /// are compared ordinally and case-sensitively, and the comparer is not used.
            /// </summary>
            public Boolean Equals(Object obj, System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    TsaParameters o = obj as TsaParameters;
                    if (o != null)
                    {
                        if (System.String.Equals(username, o.username))
                        {
                            if (System.String.Equals(password, o.password))
                            {
                                if (System.String.Equals(url, o.url))
                                {
                                    return redirected == o.redirected;
                                }
                                else
                                    return false;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return !(obj != null);
            }

            public Boolean Equals(TsaParameters obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (System.String.Equals(username, obj.username))
                        {
                            if (System.String.Equals(password, obj.password))
                            {
                                if (System.String.Equals(url, obj.url))
                                {
                                    return redirected == obj.redirected;
                                }
                                else
                                    return false;
                            }
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return !(obj != null);
            }

            /// <summary>
            /// Any argument that is not a TsaParameters, null included, is unequal.
            /// </summary>
            public override Boolean Equals(Object obj)
            {
                TsaParameters o = obj as TsaParameters;
                if (o != null) return Equals(o);
                else return false;
            }


            /// <summary>
            /// Reads the TSA section from a UTF-8 INI file. In a cycle A → B → A, the call at depth
            /// 8 throws and its own catch returns empty settings. Each level above it then copies
            /// those settings and sets the redirected flag, so the caller gets empty strings with
            /// WasRedirected true.
            /// </summary>
            public static TsaParameters Load(String fileName, int redirectDepth = 0)
            {
                FileIniDataParser iniParser = new FileIniDataParser();
                try
                {
                    IniData iniData = iniParser.ReadFile(fileName, Encoding.UTF8);
                    var tsa = iniData["TSA"];
                    String redirPath;
                    // A missing Redirect value, or one that fails to decode or decrypt, becomes
                    // empty, so the file is then read as ordinary settings.
                    try { redirPath = Signer.AesCrypt.DecryptFromBase64(tsa["Redirect"]); }
                    catch (Exception)
                    {
                        redirPath = ""; }
                    if (!String.IsNullOrWhiteSpace(redirPath)) {
                        // A redirect file that points back to itself, directly or through others,
                        // stops after a few levels and the catch yields empty settings.
                        if (redirectDepth >= 8) throw new System.IO.InvalidDataException("Cyklické přesměrování nastavení TSA: " + fileName);
                        // Only the values of the last file in the chain are kept. The result is
                        // marked redirected even when that file could not be read and Load
                        // returned empty strings.
                        TsaParameters tp = Load(redirPath, redirectDepth + 1);
                        return new TsaParameters(tp.username, tp.password, tp.url, true);
                    }
                    // A password that fails to decrypt becomes empty, while Username and URL are
                    // used as stored.
                    string decryptedPassword; try { decryptedPassword = Signer.AesCrypt.DecryptFromBase64(tsa["Password"]); } catch (Exception) { decryptedPassword = ""; }
                    return new TsaParameters(tsa["Username"], decryptedPassword, tsa["URL"], false);
                }
                catch (Exception) { return new TsaParameters("", "", "",false); }
            }

            /// <summary>
            /// Reads the default settings file named by CoreLib.Signer.
            /// </summary>
            public static TsaParameters Load() => Load(Signer.tsaConfigName);

            /// <summary>
            /// Writes a TSA section that holds only the encrypted redirect path, so Load on this
            /// file resolves to the settings in redirectPath. If encryption fails, an empty
            /// Redirect is written, and Load then reads this file as ordinary settings.
            /// </summary>
            public static void WriteRedirect(String fileName, String redirectPath)
            {
                IniData iniData = new IniData();
                var tsa = iniData["TSA"];
                String redirect; try { redirect = Signer.AesCrypt.EncryptToBase64(redirectPath); } catch (Exception) { redirect = ""; }
                tsa["Redirect"] = redirect;
                FileIniDataParser iniParser = new FileIniDataParser();
                iniParser.WriteFile(fileName, iniData, new UTF8Encoding());
            }
            /// <summary>
            /// Saves by default name <see cref="Signer.tsaConfigName"/>
            /// </summary>
            public void Save() => this.Save(Signer.tsaConfigName);

            /// <summary>
            /// Writes username, url and the encrypted password. Neither redirected nor a Redirect
            /// key is written, so saving over a redirect file replaces the pointer with the values
            /// themselves. An empty or null password is stored as an empty string, which Load reads
            /// back as empty.
            /// </summary>
            public void Save(String fileName)
            {
                IniData iniData = new IniData();
                var tsa = iniData["TSA"];
                tsa["Username"] = username;
                tsa["URL"] = url;
                tsa["Password"] = Signer.AesCrypt.EncryptToBase64(password);
                FileIniDataParser iniParser = new FileIniDataParser();
                // Write failures propagate, so the caller can tell the settings were not saved.
                iniParser.WriteFile(fileName, iniData, new UTF8Encoding());


            }
        }

        [Serializable]
        public class AesCrypt
        {
            /// <summary>
            /// Every Encrypt and Decrypt call passes this same password to AESThenHMAC, so stored
            /// settings read back only while it stays unchanged.
            /// </summary>
            internal static String secureAsRequired = Utils.securedAsRequired;

            /// <summary>
            /// Set by CoreLib.Signer together with the secret.
            /// </summary>
            internal static int dd;

            /// <summary>
            /// Encrypts string with AES with <see cref="Utils.securedAsRequired"/>
            /// <seealso cref="Decrypt(byte[])"/>
            /// </summary>
            public static Byte[] Encrypt(String str)
            {
                // GetBytes throws on null; EncryptToBase64 checks for null before it calls this.
                Byte[] strBytes = Encoding.UTF8.GetBytes(str);
                return AESThenHMAC.SimpleEncryptWithPassword(strBytes, secureAsRequired, null);
            }

            /// <summary>
            /// Wraps Encrypt()
            /// <seealso cref="Encrypt(String)"/>
            /// </summary>
            /// <param name="str"></param>
            /// <returns></returns>
            public static String EncryptToBase64(String str)
            {
                // Null or empty input gives an empty string instead of ciphertext, and
                // DecryptFromBase64 turns that back into an empty string.
                if (String.IsNullOrEmpty(str)) return "";
                return Convert.ToBase64String(Encrypt(str));
            }

            /// <summary>
            /// Decrypts AES encrypted bytes with <see cref="Utils.securedAsRequired"/>
            /// <seealso cref="Encrypt(String)"/>
            /// </summary>
            public static String Decrypt(Byte[] bytes)
            {
                Byte[] strBytes = AESThenHMAC.SimpleDecryptWithPassword(bytes, secureAsRequired, 0);
                // Reads the decrypted bytes as UTF-8, matching the encoding that Encrypt uses.
                return Encoding.UTF8.GetString(strBytes);
            }

            public static String DecryptFromBase64(String str)
            {
                // Empty input returns empty without decrypting. Invalid base64 throws
                // FormatException, which the catch blocks in Load absorb.
                if (String.IsNullOrEmpty(str)) return "";
                return Decrypt(Convert.FromBase64String(str));
            }

        }
    }
}
