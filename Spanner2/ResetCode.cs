/*
 * Shows an installation code for the user to copy and checks a reset code typed back in. The
 * installation code is the product of the two installation numbers, Base64-encoded without padding
 * and passed through MixString. On each text change, LKC decodes the text, and if I32DT of its
 * first value matches today's year, month and day, SetLastTime is called and a message is shown.
 * Input that fails to decode, fails the divisibility test or is incomplete throws inside the empty
 * catch, so it is silently ignored while the user types.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for ResetCode.xaml
    /// </summary>
    public partial class ResetCode : Window
    {
        AppObj SpannerApp { get; set; }
        public ResetCode(AppObj spannerApp)
        {
            InitializeComponent();
            SpannerApp = spannerApp;
            TextBox_InstallationCode.Text = SpannerApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(SpannerApp.installationNo1 * SpannerApp.installationNo2)).Replace("=", String.Empty));
        }
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                int[] b = LKC((sender as TextBox).Text);
                int[] d = SpannerApp.I32DT(b[0]);
                if (d[0] == DateTime.Now.Year && d[1] == DateTime.Now.Month && d[2] == DateTime.Now.Day)
                {
                    SpannerApp.SetLastTime();
                    MessageBox.Show(SpannerLanguage.Date + " " + SpannerLanguage.Error + " " + SpannerLanguage.Reset);
                }
            }
            catch
            {

            }
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(TextBox_InstallationCode.Text);
        }
        /// <summary>
        /// Runs MixString on the text, restores Base64 padding, decodes it and subtracts the
        /// configured RESET value. The result must divide evenly by the installation product. The
        /// quotient divided by 3·2^15 gives the first value, and the remainder divided by 2^15
        /// gives the second; otherwise the method returns null.
        /// </summary>
        public int[] LKC(string lkc)
        {
            lkc = SpannerApp.MixString(lkc);
            // A Base64 length of 4n+1 can never be valid, so an 'A' is appended before the '='
            // padding.
            while (lkc.Length % 4 == 1)
            {
                lkc = lkc + "A";
            }
            while (lkc.Length % 4 != 0)
            {
                lkc = lkc + "=";
            }

            List<byte> a = Convert.FromBase64String(lkc).ToList();
            // Zero-padding to a multiple of 8 bytes gives BitConverter.ToUInt64 the 8 bytes it
            // needs.
            while (a.Count % 8 != 0)
            {
                a.Add(0);
            }

            UInt64 lkcSerial = BitConverter.ToUInt64(a.ToArray(), 0) - Convert.ToUInt64(SpannerApp.CfgI32("RESET"));
            UInt64 instNr1 = Convert.ToUInt64(SpannerApp.installationNo1);
            UInt64 instNr2 = Convert.ToUInt64(SpannerApp.installationNo2);

            UInt64 lkcInstall = instNr1 * instNr2;
            if (lkcSerial % lkcInstall == 0)
            {
                UInt64 lkcDate = lkcSerial / (lkcInstall);

                UInt64 year = lkcDate / Convert.ToUInt64(3 * Math.Pow(2, 15));
                UInt64 month = (lkcDate - year * Convert.ToUInt64(3 * Math.Pow(2, 15))) / Convert.ToUInt64(Math.Pow(2, 15));

                return new int[] { Convert.ToInt32(year), Convert.ToInt32(month) };
            }
            else
            {
                return null;
            }
        }
    }
}
