// Licence stand-in. The licence key scheme and the licence server are not part of this code, so the checks here
// always refuse: no key decodes (LKC gives null), no code here makes a key that would pass, and Licence stays 0
// (unlicensed) unless a caller that holds a real key sets it. Nothing here lets a start, setting or date pass.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Spanner2 {
    public partial class AppObj {

        private int licence;
        /// <summary>The licence level plus one; 0 when unlicensed.</summary>
        public int Licence { get => licence; set { licence = value; NotifyPropertyChanged(); } }

        /// <summary>The licence's expiry as yyyymmdd digits (0 when unlicensed).</summary>
        public int licenceYYYYmmDD;

        /// <summary>Two numbers that identify this installation (this user on this machine).</summary>
        public long installationNo1 = StableHash("installation:" + Environment.MachineName) & 0x7FFFFF;
        public long installationNo2 = StableHash("user:" + Environment.UserName) & 0x7FFFFF;

        private static long StableHash(string s) {
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(s ?? string.Empty));
            return BitConverter.ToInt64(h, 0) & long.MaxValue;
        }

        /// <summary>A one-way mix of a value, sent where the service expects the installation's code.</summary>
        public string MixString(string s) {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s ?? string.Empty)))[..24];
        }

        /// <summary>A per-installation number for a configuration name (the reset check compares codes with it).</summary>
        public int CfgI32(string name) => (int)(StableHash(name + ":" + installationNo1 + ":" + installationNo2) & 0x3FFFFFFF);

        /// <summary>A date packed as yymmdd (two-digit year) from {yy, mm, dd}.</summary>
        public int DtI32(int[] ymd) => ymd == null || ymd.Length < 3 ? 0 : ymd[0] * 10000 + ymd[1] * 100 + ymd[2];

        public int DtI32(int yymmdd) => yymmdd;

        /// <summary>{yy, mm, dd} from a date packed as yymmdd.</summary>
        public int[] I32DT(int packed) => new[] { packed / 10000, (packed / 100) % 100, packed % 100 };

        /// <summary>A licence key's date code and level. The key scheme isn't part of this code: no key decodes, so null.</summary>
        public int[] LKC(string keyCode) => null;

        /// <summary>A licence key for an installation, date and level. The key scheme isn't part of this code: this gives a
        /// one-way code that no check accepts.</summary>
        public string LKC(string installation, int date, int level) => MixString(installation + "|" + date + "|" + level);

        public string GetLicenceKeyCode() => Properties.Settings.Default.LicencesDefinitionCode ?? string.Empty;

        public void SetLicenceKeyCode(string keyCode) {
            Properties.Settings.Default.LicencesDefinitionCode = keyCode ?? string.Empty;
            try { Properties.Settings.Default.Save(); } catch { }
        }

        /// <summary>Checks the saved licence key (or, with 'file', the licence file). No key decodes, so Licence stays 0.</summary>
        public bool CheckLicence(bool file) {
            int[] code = LKC(file ? Properties.Settings.Default.LicenceFile : GetLicenceKeyCode());
            if (code == null || code.Length != 2) {
                Licence = 0;
                licenceYYYYmmDD = 0;
                return false;
            }
            int[] ymd = I32DT(code[0]);
            DateTime expiry = new DateTime(2000 + ymd[0], ymd[1], ymd[2]);
            if (expiry < DateTime.Today) { Licence = 0; return false; }
            licenceYYYYmmDD = (2000 + ymd[0]) * 10000 + ymd[1] * 100 + ymd[2];
            Licence = code[1] + 1;
            return true;
        }

        /// <summary>The licence's state: empty when valid, otherwise the reason.</summary>
        public string LicenceValidity() {
            if (Licence > 0 && licenceYYYYmmDD > 0) return string.Empty;
            return SpannerLanguage.Licence + " " + SpannerLanguage.Not + " " + SpannerLanguage.Found;
        }

        /// <summary>The database licence check (the licence server isn't part of this code): checks the saved key only.</summary>
        public Task CheckDatabaseInstallationCodeLicence() {
            CheckLicence(false);
            return Task.CompletedTask;
        }

        /// <summary>True when this installation's code differs from the one the licence was first used with.</summary>
        public bool IsSecondPC() {
            string first = Properties.Settings.Default.HardwareAdjustment;
            return !string.IsNullOrEmpty(first) && first.StartsWith("PC:") && first != "PC:" + MixString(installationNo1 + "|" + installationNo2);
        }

        /// <summary>Records that the user accepted the licence agreement (in the registry, for this version).</summary>
        public void SetEULA() {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Cat Man Toolkit\Spanner");
            key?.SetValue("EULA", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1");
        }

        /// <summary>Opens the licence agreement when this version's hasn't been accepted.</summary>
        public void CheckAndOpenEULA() {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Cat Man Toolkit\Spanner");
            string accepted = key?.GetValue("EULA") as string;
            if (accepted != (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1")) {
                new EULAX() { Owner = Main }.ShowDialog();
            }
        }
    }
}
