using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Spanner2;
using Microsoft.Win32;
using System.Net.Http;
using System.Threading;

namespace Spanner2
{
/// <summary>
/// App class.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Shared clients are reused for every request rather than created per call.
    /// </summary>
    public static readonly HttpClient WebClient = new HttpClient();

    /// <summary>
    /// AI requests can consume large input context and take minutes to return a
    /// response; timeouts prevent generation from being interrupted.
    /// </summary>
    public static readonly HttpClient AiWebClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Used to bring a running instance's window to the front before this one closes.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Application Startup.
    /// </summary>
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        try
        {
            //Get language
            RegistryKey? spannerKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Cat Man Toolkit\Spanner");
            // CreateSubKey opens the key, creating it if it is missing, so a first run reads no
            // value and keeps the default UI culture.
            var spannerLanguageValue = spannerKey?.GetValue("SpannerLanguage");
            if (spannerLanguageValue != null)
            {
                string? langVal = spannerLanguageValue as string;
                if (langVal != null)
                {
                    // The saved name has to match a known culture name exactly, so an unknown or
                    // misspelt value is ignored.
                    System.Globalization.CultureInfo? descriptive = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures).FirstOrDefault(ci => ci.Name == langVal);
                    if (descriptive != null)
                    {
                        System.Resources.ResourceManager rm = new System.Resources.ResourceManager(typeof(Spanner2.SpannerLanguage));
                        // The culture is applied only when a resource set exists for it;
                        // tryParents is false, so a parent culture's resources do not count.
                        System.Resources.ResourceSet? rs = rm.GetResourceSet(descriptive, true, false);
                        if (rs != null)
                        {
                            System.Threading.Thread.CurrentThread.CurrentUICulture = descriptive;
                        }
                    }
                }
            }

            Process currentProcess = Process.GetCurrentProcess();
            //Get the instances of Spanner currently running excluding this process
            var allSpannerProccesses = Process.GetProcessesByName("Spanner").Where(prcs => prcs.Id != currentProcess.Id && prcs.MainModule != null && !string.IsNullOrEmpty(prcs.MainModule.FileVersionInfo.FileVersion)).ToList();

            //If this is a new instance then start the app normally
            if (e.Args.Length == 0)
            {
                // If no other instance has a main window, this one opens normally.
                if (allSpannerProccesses.Count == 0 || allSpannerProccesses.All(sp => sp.MainWindowHandle == 0))
                {
                    MainWindow window = new MainWindow(e.Args);
                    window.ShowDialog();
                }
                else
                {
                    // Only an instance with the same file version takes focus; an instance of
                    // another version leads to a new window here.
                    Process? otherSpannerWithWindow = allSpannerProccesses.FirstOrDefault(sp => sp.MainWindowHandle > 0 && sp.MainModule.FileVersionInfo.FileVersion == currentProcess.MainModule.FileVersionInfo.FileVersion);
                    if (otherSpannerWithWindow != null)
                    {
                        SetForegroundWindow(otherSpannerWithWindow.MainWindowHandle);
                        Shutdown();
                    }
                    else
                    {
                        MainWindow window = new MainWindow(e.Args);
                        window.ShowDialog();
                    }
                }
            }
            //If something went wrong or there are no other instances of the app just fire up a new one.
            //This also fails if they are newer than this app - aka the app needs updating.
            else if (allSpannerProccesses.Count == 0 || allSpannerProccesses.All(sp => sp.MainWindowHandle == 0) || allSpannerProccesses.All(sp => sp.MainModule.FileVersionInfo.FileVersion != currentProcess.MainModule.FileVersionInfo.FileVersion))
            {
                MainWindow window = new MainWindow(e.Args);
                window.ShowDialog();
            }
            //Otherwise send the details of the file to open to the other instance of Spanner and close this one.
            else
            {
                // Files to open are handed over as one path per line in a randomly named
                // .open-spanner file, for the running instance to pick up.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\" + SpannerFunctions.RandomUpperString(5) + ".open-spanner", string.Join("\r\n", e.Args));
                Current.Shutdown();
            }
        }
        catch (Exception ex)
        {
            // If there are issues - assume there are no instances of Spanner
            File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Spanner\\spanner error.log", ex.Message + "\r\n" + ex.StackTrace);
            // Any startup failure is logged and a new window opens, as if no other instance were
            // running.
            MainWindow window = new MainWindow(e.Args);
            window.ShowDialog();
        }
    }
}

}
