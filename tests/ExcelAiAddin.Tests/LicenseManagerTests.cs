/*
 * Checks the trial and licence logic against trial.dat and license.lic in the add-in's data
 * folder. A missing trial file starts a 30-day trial, and a start date older than that expires it.
 * Licence files that fail to load are refused without creating a licence or changing the status.
 */
using System;
using System.IO;
using ExcelAiAddin.Config;
using Xunit;

namespace ExcelAiAddin.Tests
{
    public class LicenseManagerTests
    {
        private readonly string _dir = Path.Combine(TestEnvironment.DataHome, "ExcelAiAddin");

        public LicenseManagerTests()
        {
            TestEnvironment.Init();
            // The folder is created first because File.Delete throws when the directory is
            // missing. Deleting both files gives every test a fresh profile.
            Directory.CreateDirectory(_dir);
            File.Delete(Path.Combine(_dir, "trial.dat"));
            File.Delete(Path.Combine(_dir, "license.lic"));
        }

        [Fact]
        public void FreshProfileStartsA30DayTrial()
        {
            Assert.Equal(LicenseStatus.Trial, LicenseManager.CheckStatus());
            Assert.Equal(30, LicenseManager.TrialDaysLeft);
        }

        [Fact]
        public void TrialStarted31DaysAgoIsExpired()
        {
            // trial.dat holds the start date as yyyy-MM-dd. Thirty-one days ago is past the 30-day
            // span, and the days left read 0, not -1.
            File.WriteAllText(Path.Combine(_dir, "trial.dat"), DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd"));
            Assert.Equal(LicenseStatus.Expired, LicenseManager.CheckStatus());
            Assert.Equal(0, LicenseManager.TrialDaysLeft);
        }

        [Fact]
        public void MissingMalformedOrUnsignedLicenceIsRefusedAndStatusStays()
        {
            File.WriteAllText(Path.Combine(_dir, "trial.dat"), DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd"));
            string malformed = TestEnvironment.WriteHomeFile("malformed.lic", "not a licence");
            string unsigned = TestEnvironment.WriteHomeFile("unsigned.lic",
                "email=user@example.com\nexpires=2099-12-31\nsignature=" + Convert.ToBase64String(new byte[256]));

            // A missing, malformed or unsigned file must each return false. No license.lic may
            // appear, and the status stays Expired.
            Assert.False(LicenseManager.RegisterFromFile(Path.Combine(TestEnvironment.Home, "missing.lic")));
            Assert.False(LicenseManager.RegisterFromFile(malformed));
            Assert.False(LicenseManager.RegisterFromFile(unsigned));
            Assert.False(File.Exists(Path.Combine(_dir, "license.lic")));
            Assert.Equal(LicenseStatus.Expired, LicenseManager.CheckStatus());
        }
    }
}
