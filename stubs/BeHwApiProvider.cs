// Stand-in for BeHwApiProvider, the terminal's hardware API (a device library that is not to be had
// here). It reads the brand and hardware values from the local machine registry instead.
using System;
using Microsoft.Win32;

namespace BeHwApiProvider
{
    public interface IBeHwApi
    {
        string BrandTypeName { get; }

        int BrandId { get; }

        int HwType { get; }
    }

    public interface IBeHwApiFactory
    {
        IBeHwApi Create();
    }

    public class BeHwApiFactory : IBeHwApiFactory
    {
        public IBeHwApi Create()
        {
            return new RegistryBeHwApi();
        }
    }

    class RegistryBeHwApi : IBeHwApi
    {
        // The key and value names that RegistryHelper.HardwareInfoKey, BrandTypeName, BrandID and
        // HardwareID give.
        const string HardwareInfoKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Beijers\HardwareInfo";

        public string BrandTypeName
        {
            get { return Convert.ToString(GetValue("BrandTypeName")); }
        }

        public int BrandId
        {
            get { return Convert.ToInt32(GetValue("BrandID")); }
        }

        public int HwType
        {
            get { return Convert.ToInt32(GetValue("HardwareID")); }
        }

        static object GetValue(string valueName)
        {
            return Registry.GetValue(HardwareInfoKey, valueName, null);
        }
    }
}
