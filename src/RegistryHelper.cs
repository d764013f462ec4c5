/*
 * Reads and writes the Windows CE registry for installed cab packages, keyboard input methods,
 * font links and keyboard layout, and runs regsvrce.exe for self-registration. Most methods check
 * the platform first and, off Windows CE, return an empty or false result without touching the
 * registry. Writes go through SetRegistryKeyValue, and several are followed by FlushRegistry,
 * which calls RegFlushKey on the four root keys. Reads go through GetRegistryKeyValuePC, which
 * turns a missing key or any exception into a default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CommunicationServer.Protocols
{
  class RegistryHelper
  {
    /// <summary>
    /// Predefined root key handles passed to RegFlushKey.
    /// </summary>
    const uint HKEY_CLASSES_ROOT = 0x80000000;
    const uint HKEY_CURRENT_USER = 0x80000001;
    const uint HKEY_LOCAL_MACHINE = 0x80000002;
    const uint HKEY_USERS = 0x80000003;
    public const string Default = "Default";
    public const string DefaultIm = "42429667-ae04-11d0-a4f8-00aa00a749b9";
    public const string WelderaElectronicsABAppName = "Weldera Electronics AB";
    public const string InstalledCabsRegistryKey = "SOFTWARE\\Apps\\Weldera Electronics AB NeoRT\\Installed Cabs\\";
    public const string Preload2RegistryKey = "keyboard layout\\Preload\\2";
    public const string UnloadFileKeyValueName = "UnloadFile";
    public const string ProjectKey = @"SOFTWARE\Beijers\Project";
    public const string ActiveProject = "ActiveProject";
    public const string DefaultProjectPath = "DefaultProjectPath";
    public const string HardwareInfoKey = @"SOFTWARE\Beijers\HardwareInfo";
    public const string BrandTypeName = "BrandTypeName";
    public const string BrandID = "BrandID";
    public const string HardwareID = "HardwareID";
    const string CLSIDRegistryKey = "CLSID";
    const string MarkedForDeleteKeyValueName = "MarkedForDelete";
    const string CLSIDKeyValueName = "CLSID";
    const string EnglishUsHkl = "00000409";
    const string PreloadRoot = "keyboard layout\\Preload";
    const string PreloadOne = "keyboard layout\\Preload\\1";
    const string FontLinkRegistryKey = @"SOFTWARE\Microsoft\FontLink\SystemLink\";

    /// <summary>
    /// Coredll exists only on Windows CE, so FlushRegistry does nothing elsewhere.
    /// </summary>
    [DllImport("Coredll", EntryPoint = "RegFlushKey")]
    extern static int RegFlushKey(uint key);

    static bool IsWinCEPlatform
    {
      get
      {
        return Environment.OSVersion.Platform == PlatformID.WinCE;
      }
    }

    internal static void FlushRegistry()
    {
      if (!IsWinCEPlatform)
      {
        return;
      }

      RegFlushKey(HKEY_CLASSES_ROOT);
      RegFlushKey(HKEY_CURRENT_USER);
      RegFlushKey(HKEY_LOCAL_MACHINE);
      RegFlushKey(HKEY_USERS);
    }

    /// <summary>
    /// Only a zero handle stops the call. The arguments are /s, then /u when unregistering, then
    /// the quoted path, for example /s /u "a.dll". The method blocks until regsvrce exits, then
    /// flushes.
    /// </summary>
    internal static void CallSelfRegistration(IntPtr moduleHandle, string filePath, bool register)
    {
      if (moduleHandle == IntPtr.Zero)
      {
        return;
      }

      var arguments = "/s ";

      if (!register)
      {
        arguments += "/u ";
      }

      arguments += "\"" + filePath + "\"";

      using (var process = Process.Start("regsvrce.exe", arguments))
      {
        process.WaitForExit();
      }

      FlushRegistry();
    }

    /// <summary>
    /// Returns one subkey name per installed cab, or an empty list off Windows CE or when the key
    /// is absent.
    /// </summary>
    internal static List<string> GetInstalledCabs()
    {
      var installedCabs = new List<string>();

      if (!IsWinCEPlatform)
      {
        return installedCabs;
      }

      using (var installedCabsKey = Registry.LocalMachine.OpenSubKey(InstalledCabsRegistryKey, false))
      {
        if (installedCabsKey == null)
        {
          return installedCabs;
        }

        var cabNames = installedCabsKey.GetSubKeyNames();
        foreach (var cabName in cabNames)
        {
          installedCabs.Add(cabName);
        }
      }

      return installedCabs;
    }

    /// <summary>
    /// Gives an empty string off Windows CE, when the cab's key is missing, or when the value is
    /// absent.
    /// </summary>
    internal static string GetUnloadFilePath(string cabName)
    {
      return GetRegistryKeyValue(Registry.LocalMachine, InstalledCabsRegistryKey + cabName, UnloadFileKeyValueName);
    }

    internal static string GetCabMarkedForDeleteValue(string cabName)
    {
      return GetRegistryKeyValue(Registry.LocalMachine, InstalledCabsRegistryKey + cabName, MarkedForDeleteKeyValueName);
    }

    /// <summary>
    /// Reads the cab's CLSID value, sets the value named Default under
    /// CLSID\{guid}\IsSIPInputMethod to "0", and sets MarkedForDelete to "1". An empty GUID, which
    /// is always the result off Windows CE, changes nothing.
    /// </summary>
    internal static void MarkKeyboardForDelete(string cabName)
    {
      var keyboardGuid = GetRegistryKeyValue(Registry.LocalMachine, InstalledCabsRegistryKey + cabName, CLSIDKeyValueName);
      var inputMethodRegistryKey = CLSIDRegistryKey + "\\{" + keyboardGuid + "}\\IsSIPInputMethod";

      if (!string.IsNullOrEmpty(keyboardGuid))
      {
        SetRegistryKeyValue(Registry.ClassesRoot, inputMethodRegistryKey, "Default", "0");
        SetRegistryKeyValue(Registry.LocalMachine, InstalledCabsRegistryKey + cabName, MarkedForDeleteKeyValueName, "1");
        FlushRegistry();
      }
    }

    /// <summary>
    /// Deletes every value under the font-link key, passing false so a value that is already gone
    /// raises no error; the key itself stays.
    /// </summary>
    internal static void DeleteAllFontLinkRegistryValues()
    {
      if (!IsWinCEPlatform)
      {
        return;
      }

      using (var registryKey = Registry.LocalMachine.OpenSubKey(FontLinkRegistryKey, true))
      {
        if (registryKey != null)
        {
          var registryValues = registryKey.GetValueNames();

          foreach (var registryValue in registryValues)
          {
            registryKey.DeleteValue(registryValue, false);
          }
        }
      }
    }

    internal static void WriteFontLinkRegistryValues(string fontName, string value)
    {
      SetRegistryKeyValue(Registry.LocalMachine, FontLinkRegistryKey, fontName, value);
      FlushRegistry();
    }

    /// <summary>
    /// The Windows CE check lives here: off Windows CE the result is empty without any read, and on
    /// Windows CE the call delegates with an empty default.
    /// </summary>
    internal static string GetRegistryKeyValue(RegistryKey rootKey, string keyName, string valueName)
    {
      var result = String.Empty;
      if (!IsWinCEPlatform)
      {
        return result;
      }
      return GetRegistryKeyValuePC(rootKey, keyName, valueName, result);
    }

    /// <summary>
    /// Returns defaultValue when the key is missing or anything throws. When only the value is
    /// absent, it returns an empty string instead, because GetValue is given string.Empty.
    /// </summary>
    internal static string GetRegistryKeyValuePC(RegistryKey rootKey, string keyName, string valueName, string defaultValue)
    {
      var result = defaultValue;

      try
      {
        var key = rootKey.OpenSubKey(keyName, false);
        if (key == null)
        {
          return defaultValue;
        }

        result = key.GetValue(valueName, string.Empty).ToString();
        key.Close();
      }
      catch (System.Exception)
      {
        return defaultValue;
      }

      return result;
    }

    /// <summary>
    /// Creates the key when absent; returns false off Windows CE or on any failure.
    /// </summary>
    internal static bool SetRegistryKeyValue(RegistryKey rootKey, string keyName, string valueName, object value)
    {
      if (!IsWinCEPlatform)
      {
        return false;
      }

      try
      {
        var subKey = rootKey.OpenSubKey(keyName, true);
        if (subKey == null)
        {
          subKey = rootKey.CreateSubKey(keyName);
        }

        // The stored registry type follows the .NET type of value, so a string such as "0" is
        // stored as a string.
        subKey.SetValue(valueName, value);
        subKey.Close();
      }
      catch (System.Exception)
      {
        return false;
      }

      return true;
    }

    // Sets the keyboard layout (HKL) to English US
    internal static void SetPreloadRegistryKeys()
    {
      if (!IsWinCEPlatform)
      {
        return;
      }

      try
      {
        // Both the Preload root and its first slot get the same layout value.
        SetRegistryKeyValue(Registry.CurrentUser, PreloadRoot, Default, EnglishUsHkl);
        SetRegistryKeyValue(Registry.CurrentUser, PreloadOne, Default, EnglishUsHkl);
      }
      catch (System.Exception)
      {
      }

    }
  }
}
