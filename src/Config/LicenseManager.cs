/*
 * Decides whether the add-in may send prompts. An installed licence file is Valid while its RSA
 * signature verifies against the vendor's public key below and its expiry date has not passed.
 * Without one the add-in runs a 30-day trial that starts at the first check; the start date is
 * kept in trial.dat, and a trial file that cannot be read, or whose start lies in the future,
 * counts as expired. Every check reads the files again, so an activation shows at once.
 *
 * A licence file holds three lines:
 *   email=user@example.com
 *   expires=2027-12-31
 *   signature=<base64 RSA PKCS#1 SHA-256 signature of "email|expires">
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ExcelAiAddin.Config
{
    public enum LicenseStatus
    {
        Valid,
        Trial,
        Expired
    }

    public static class LicenseManager
    {
        private const int TrialDays = 30;
        private const string DateFormat = "yyyy-MM-dd";

        /// <summary>
        /// The vendor's public key; licences are signed with its private half, which is not part
        /// of this product.
        /// </summary>
        private const string VendorPublicKey =
            "<RSAKeyValue><Modulus>8foyYe+bKPRMaXpdYJZC5TTjRf4ML/nqIxTCO9SvPy8DAOjbk2if/0Wzvs+83RDsG7P3hD37CRSsyYAHQRcC9wEwOkAOhx6XUrD05Y0sbj5xj5DTndqUMRWgIYvFiVQojRUrzRJXDKO/MnjnhY/4NtrNd4BCc4U1Lo/HIph4XYfGadht5nJ+Uj/N7AuYpSHea45MJ9QxNrHvjsmTHIQkec/nFbb7HWbwbl0GwtXMcUKfe+SiukrCwtD3bnJZSGEAXW/qFavQa33tdU/9e2jMjinjxH15lMM+H20UAKn949b3gxEHxVAjbAU9pqIg0cyiCkaSKpGLucKDGDbm919T0Q==</Modulus>" +
            "<Exponent>AQAB</Exponent></RSAKeyValue>";

        private static readonly string _dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ExcelAiAddin");
        private static readonly string _licenseFile = Path.Combine(_dataDir, "license.lic");
        private static readonly string _trialFile = Path.Combine(_dataDir, "trial.dat");

        /// <summary>Days of trial left, as of the last CheckStatus; 0 once expired.</summary>
        public static int TrialDaysLeft { get; private set; }

        /// <summary>E-mail of the installed licence, as of the last CheckStatus that found it valid.</summary>
        public static string RegisteredEmail { get; private set; }

        /// <summary>Expiry date of the installed licence, as of the last CheckStatus that found it valid.</summary>
        public static DateTime ExpireDate { get; private set; }

        public static LicenseStatus CheckStatus()
        {
            if (File.Exists(_licenseFile) && TryReadLicense(_licenseFile, out var email, out var expires))
            {
                RegisteredEmail = email;
                ExpireDate = expires;
                return LicenseStatus.Valid;
            }

            TrialDaysLeft = 0;
            try
            {
                if (!File.Exists(_trialFile))
                {
                    Directory.CreateDirectory(_dataDir);
                    File.WriteAllText(_trialFile, DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture));
                }
                var start = DateTime.ParseExact(File.ReadAllText(_trialFile).Trim(), DateFormat, CultureInfo.InvariantCulture);
                if (start <= DateTime.Today)
                    TrialDaysLeft = Math.Max(0, TrialDays - (DateTime.Today - start).Days);
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("[License] Reading the trial start failed", ex);
            }
            return TrialDaysLeft > 0 ? LicenseStatus.Trial : LicenseStatus.Expired;
        }

        /// <summary>
        /// Installs the licence file when it is signed by the vendor and not expired; otherwise
        /// returns false and leaves the installed state as it was.
        /// </summary>
        public static bool RegisterFromFile(string path)
        {
            try
            {
                if (!File.Exists(path) || !TryReadLicense(path, out _, out _))
                    return false;
                Directory.CreateDirectory(_dataDir);
                File.Copy(path, _licenseFile, true);
                Utils.LogManager.Info("[License] Licence installed");
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("[License] Activation failed", ex);
                return false;
            }
        }

        /// <summary>
        /// True when the file has all three lines, the signature verifies and the expiry date is
        /// today or later.
        /// </summary>
        private static bool TryReadLicense(string path, out string email, out DateTime expires)
        {
            email = null;
            expires = DateTime.MinValue;
            try
            {
                var fields = new Dictionary<string, string>();
                foreach (var line in File.ReadAllLines(path))
                {
                    int idx = line.IndexOf('=');
                    if (idx > 0) fields[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                }
                if (!fields.TryGetValue("email", out var mail) || !fields.TryGetValue("expires", out var date) ||
                    !fields.TryGetValue("signature", out var signature))
                    return false;

                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(VendorPublicKey);
                    byte[] data = Encoding.UTF8.GetBytes(mail + "|" + date);
                    if (!rsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                        return false;
                }

                var expiry = DateTime.ParseExact(date, DateFormat, CultureInfo.InvariantCulture);
                if (expiry < DateTime.Today)
                    return false;
                email = mail;
                expires = expiry;
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogManager.Error("[License] Reading the licence file failed", ex);
                return false;
            }
        }
    }
}
