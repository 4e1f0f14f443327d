/*
 * Gives UserParameters structural equality, ordering, hashing and a text form over its single
 * thumbprint field, and stores that thumbprint in the Certificate section of a UTF-8 INI file.
 * GetCert, GetOrPickCert and GetSubjectName turn the thumbprint into a certificate from the
 * current user's personal store. When none is found, they fall back to the picker or to a
 * placeholder name. Load returns an object instead of throwing, so any read failure leaves a null
 * thumbprint, which GetCert treats as no certificate.
 */
using System;
using IniParser;
using IniParser.Model;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace KDirSign4Lib
{
    public static partial class Signer
    {
        public sealed partial class UserParameters
        {
            public override String ToString()
            {
                return Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<Microsoft.FSharp.Core.FSharpFunc<UserParameters, String>>(new Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<UserParameters, String>, Microsoft.FSharp.Core.Unit, String, String, UserParameters>("%+A")).Invoke(this);
            }

            public int CompareTo(UserParameters obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // Ordinal comparison puts a null thumbprint before any non-null one; a
                        // null argument returns 1.
                        return String.CompareOrdinal(thumbprint, obj.thumbprint);
                    }
                    else
                        return 1;
                }
                else
                    return obj == null ? 0 : -1;
            }

            public int CompareTo(Object obj)
            {
                // The cast throws InvalidCastException when the argument is another type; null
                // passes and returns 1.
                return CompareTo((UserParameters)obj);
            }

            /// <summary>
            /// The comparer argument is not used, so the order matches CompareTo(UserParameters).
            /// </summary>
            public int CompareTo(Object obj, System.Collections.IComparer comp)
            {
                UserParameters o1 = (UserParameters)obj;
                if (this != null)
                {
                    if (o1 != null)
                    {
                        return String.CompareOrdinal(thumbprint, o1.thumbprint);

                    }
                    else
                        return 1;
                }
                else
                    return o1 == null ? 0 : -1;
            }

            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    int i = 0;

                    // The running value starts at 0, so the shift term is 0 and the result is the
                    // constant plus the thumbprint's hash. A null thumbprint gives the constant
                    // alone.
                    i = -1640531527 + ((thumbprint == null ? 0 : thumbprint.GetHashCode()) + ((i << 6) + (i >> 2)));

                    return i;
                }
                else
                    return 0;

            }

            public override int GetHashCode()
            {
                return GetHashCode(Microsoft.FSharp.Core.LanguagePrimitives.GenericEqualityComparer);
            }

            public Boolean Equals(Object obj, System.Collections.IEqualityComparer comp)
            {
                if (this != null)
                {
                    UserParameters o = obj as UserParameters;
                    if (o != null)
                    {
                        // Thumbprints are compared ordinally and case-sensitively; the comparer is
                        // not used.
                        return System.String.Equals(thumbprint, o.thumbprint);
                    }
                    else
                        return false;
                }
                else
                    return !(obj != null);
            }

            public Boolean Equals(UserParameters obj)
            {
                if (this != null)
                {
                    if (obj != null)
                        return System.String.Equals(thumbprint, obj.thumbprint);
                    else
                        return false;
                }
                else
                    return !(obj != null);
            }

            public override Boolean Equals(Object obj)
            {
                // Any argument that is not a UserParameters, null included, is unequal.
                UserParameters o = obj as UserParameters;
                if (o != null) return Equals(o);
                else return false;
            }
            /// <summary>
            /// Returns current cert <para/> No cert: Prompts Windows cert dialog
            /// </summary>
            /// <returns></returns>
            public X509Certificate2 GetOrPickCert()
            {
                // The picked certificate is returned but not saved here, and a cancelled picker
                // gives null.
                var cert = this.GetCert();
                if (cert == null) return Signer.pickCert();
                else return cert;
            }

            public String GetSubjectName()
            {
                var cert = this.GetCert();
                // The Czech text means "certificate not found / not selected". It is returned in
                // place of a subject name, so this method does not return null.
                if (cert == null) return "Certifikát nenalezen / nevybrán";
                else return cert.SubjectName.Name;
            }

            /// <summary>
            /// Any exception while reading, such as a missing file or section, gives a null
            /// thumbprint.
            /// </summary>
            public static UserParameters Load(String fileName)
            {
                FileIniDataParser iniParser = new FileIniDataParser();
                try
                {
                    IniData iniData = iniParser.ReadFile(fileName, Encoding.UTF8);
                    return new UserParameters(iniData["Certificate"]["Thumbprint"]);
                }
                catch (Exception) { return new UserParameters(null); }
            }

            /// <summary>
            /// Reads the default user settings file named by CoreLib.Signer.
            /// </summary>
            public static UserParameters Load() => Load(userConfigName);

            /// <summary>
            /// Save by default name <see cref="Signer.userConfigName"/>
            /// </summary>
            public void Save() => this.Save(userConfigName);

            /// <summary>
            /// Writes only the Certificate section with the thumbprint.
            /// </summary>
            public void Save(String fileName)
            {
                IniData iniData = new IniData();
                var certificate = iniData["Certificate"];

                // A null thumbprint is still written, under the Certificate section.
                certificate["Thumbprint"] = thumbprint;
                FileIniDataParser iniParser = new FileIniDataParser();
                // Write failures propagate, so the caller can tell the settings were not saved.
                iniParser.WriteFile(fileName, iniData, new UTF8Encoding());
            }
    }
    }
}
