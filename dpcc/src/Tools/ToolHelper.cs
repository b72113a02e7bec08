/*
 * Static helpers the UI calls to start external programs, adjust browser controls and check the
 * runtime environment. Most launches go through Process.Start, which on .NET Framework uses the
 * shell, so URLs and .msc files open with their associated programs. Several helpers swallow
 * exceptions, so a failed action does nothing visible, while StartSupportTool turns failures into
 * a notification. The remote-session check combines the WTS session protocol with a configured
 * override, and the WebView2 options depend on the configured proxy.
 */
namespace driverPackageControlCenter.Tools
{
  using driverPackageControlCenter.Dialogs;
  using Microsoft.Web.WebView2.Core;
  using Microsoft.Win32;
  using BRABENIA;
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Reflection;
  using System.Security.AccessControl;
  using System.Security.Principal;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media.Imaging;

  public class ToolHelper
  {
    #region Functions

    /// <summary>
    /// Returns false only for a null or empty URL. A failed launch is swallowed and still returns
    /// true.
    /// </summary>
    public static bool OpenBrowser(string url)
    {
      if (url == null || url == "") return (false);

      try
      {
        Process.Start(url);
      }
      catch (System.Exception)
      {
      }

      return (true);
    }

    /// <summary>
    /// Reads the control's non-public ActiveXInstance property by reflection to reach the
    /// underlying browser object, then sets Silent to suppress script error dialogs; any failure is
    /// ignored.
    /// </summary>
    public static void DisableLegacyWebViewScriptErrors(WebBrowser webBrowserControl)
    {
      try
      {
        // get the IWebBrowser2 instance of the control
        object activeXInstance = webBrowserControl.GetType().InvokeMember("ActiveXInstance", 
                                 BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetProperty,
                                 null, webBrowserControl, new object[] { });

        ((dynamic)activeXInstance).Silent = true;
      }
      catch (Exception)
      {

      }
    }

    public static bool IsLegacyWebViewResponseErrors(WebBrowser webBrowserControl)
    {
      bool ret = false;
      try
      {
        object doc = webBrowserControl.Document;
        string url = ((dynamic)doc).url as string;

        if ((url != null) && url.StartsWith("res://ieframe.dll")) ret = true;
      }
      catch (Exception)
      {
        ret = true;
      }
      return ret;
    }

    public static void OpenExplorerDir(string dir)
    {
      new Process
      {
        StartInfo = { FileName = "Explorer.exe", Arguments = dir }
      }.Start();
    }

    public static void StartWindowsDeviceManager()
    {
      Process.Start("devmgmt.msc");
    }

    public static void StartSupportTool()
    {
      try
      {
        // A localized alternative URL takes precedence. Trim makes a whitespace-only value count
        // as empty, so the URL then comes from the update server instead.
        String url = LanguageManager.T("Common", "SystemAnalyzer.AlterntiveUrl", LanguageManager.MissingTagResponse.EmptyString).Trim();

        if (String.IsNullOrEmpty(url))
        {
          url = App.UpdateServerManager.GetUrl(driverPackageControlCenter.Core.UmdfUpdateServerManager.AppUrl.SystemAnalyzerUrlExe);

          // A URL that carries the browser prefix is opened in the browser once the prefix is
          // stripped. Otherwise dpsa.exe is started from the install directory and given the
          // upload URL and this URL as arguments.
          if (url.StartsWith(BRABENIA.ParameterManager.SA_OPEN_IN_BROWSER_PREFIX))
          {
            url = url.Replace(BRABENIA.ParameterManager.SA_OPEN_IN_BROWSER_PREFIX, "");
            OpenBrowser(url);
          }
          else
          {
            var proc = Process.Start(new ProcessStartInfo("dpsa.exe")
            {
              WorkingDirectory = BRABENIA.ParameterManager.DriverPackageInstallDir,
              Verb = "open",
              Arguments = "/ac /aa /url=" + App.UpdateServerManager.GetUrl(driverPackageControlCenter.Core.UmdfUpdateServerManager.AppUrl.SystemAnalyzerUpload) + " /sa=" +url
            });
          }
        }
        else
        {
          OpenBrowser(url);
        }
      }
      catch (Exception)
      {
        // Any failure, such as a missing executable or a failed URL lookup, ends in this
        // notification.
        DialogNotify.DoNotify(LanguageManager.T("Common", "CantStartSupportTool"), 2000, DialogNotify.ShowMode.Always);
      }
    }

    public static void ShowNotImplemented()
    {
      DialogNotify.DoNotify(LanguageManager.T("Common", "NotImplementedYet"), 2000, DialogNotify.ShowMode.Always);
    }

    public static void ShowWaitForPM()
    {
      ShowNotImplemented();
    }

    /// <summary>
    /// Checks the current process token; under UAC, an administrator account running without
    /// elevation gets false.
    /// </summary>
    public static bool IsElevated()
    {
      WindowsIdentity id = WindowsIdentity.GetCurrent();
      WindowsPrincipal p = new WindowsPrincipal(id);
      return p.IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static void SetImageFromResource(Image img, string imageResource)
    {
      BitmapImage ico = new BitmapImage();
      ico.BeginInit();
      // RelativeOrAbsolute accepts both pack URIs and relative resource paths.
      ico.UriSource = new System.Uri(imageResource, System.UriKind.RelativeOrAbsolute);
      ico.EndInit();
      img.Source = ico;
    }

    public static void ShowLogFile(string logFilePath)
    {
      Process.Start("notepad.exe", logFilePath);
    }

    /// <summary>
    /// Returns "?" when the key is missing, because the null key throws and the catch leaves the
    /// default. It returns null when the key exists but has no Version value.
    /// </summary>
    public static string GetIeVersion()
    {
      string ie = "?";

      try
      {
        var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Internet Explorer");
        ie = (string)registryKey.GetValue("Version");
      }
      catch (Exception)
      {

      }

      return ie;
    }

    /// <summary>
    /// Lets the machine's users read and write the path and what it holds; deleting it or
    /// changing its rights stays with its owner and the administrators.
    /// </summary>
    public static void GrantUsersReadWriteAccessToFile(string fullPath)
    {
      DirectoryInfo info = new DirectoryInfo(fullPath);
      DirectorySecurity ds = info.GetAccessControl();
      ds.AddAccessRule(new FileSystemAccessRule(
        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
        FileSystemRights.Read | FileSystemRights.Write, 
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, 
        PropagationFlags.NoPropagateInherit, 
        AccessControlType.Allow));
      info.SetAccessControl(ds);
    }

    /// <summary>
    /// Returns null when no proxy is configured, so the environment is then created with default
    /// options. With a proxy, the disk cache is also cut to its minimum size.
    /// </summary>
    public static CoreWebView2EnvironmentOptions GetWebView2Options()
    {
      CoreWebView2EnvironmentOptions options = null;

      string proxy = BRABENIA.ParameterManager.WebProxy;
      if (proxy != "")
      {
        options = new CoreWebView2EnvironmentOptions();
        options.AdditionalBrowserArguments = "--disk-cache-size=1 --proxy-server=\"" + proxy + "\"";
      }

      return (options);
    }

    /// <summary>
    /// Any WTS protocol other than Console counts as remote. When allowForce is true, the
    /// configured setting can override the result either way; other settings keep the detected
    /// value.
    /// </summary>
    public static bool IsRemoteSession(bool allowForce = true)
    {
      bool remote = false;

      SysInfo.WtsSessionData.ProtocolType pt = SysInfo.GetWtsSessionData()._protocolType;
      remote = (pt != SysInfo.WtsSessionData.ProtocolType.Console);

      if (allowForce)
      {
        switch (ParameterManager.ForceRemote)
        {
          case ParameterManager.EForceRemote.ForceNotRemote:
            remote = false;
            break;

          case ParameterManager.EForceRemote.ForceRemote:
            remote = true;
            break;
        }
      }

      return (remote);
    }
    #endregion
  }
}
