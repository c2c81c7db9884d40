/*
 * Derives a licensing device identifier: it reads the machine GUID from the 64-bit local-machine
 * registry view and returns the lowercase hex SHA-256 of it under a fixed prefix.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace EvvaDex.App.Licensing;

public static class WindowsLicenceDeviceId
{
    public static string ReadCurrent()
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return FromMachineGuid(key?.GetValue("MachineGuid") as string);
    }

    public static string FromMachineGuid(string? value)
    {
        // Missing, malformed or all-zero values throw instead of being hashed.
        if (!Guid.TryParse(value, out Guid guid) || guid == Guid.Empty)
            throw new InvalidOperationException("This computer could not be identified for activation. Contact support.");
        // Formatting with "D" normalises braces and casing before hashing.
        byte[] identity = Encoding.UTF8.GetBytes("EvvaDex.Windows.device.v1\n" + guid.ToString("D"));
        return Convert.ToHexStringLower(SHA256.HashData(identity));
    }
}
