using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace CytaNia.Platform.Identity;

/// <summary>An anonymous, stable fingerprint of this Windows installation.</summary>
public static class MachineIdentity
{
    /// <summary>The salt keeps the hash specific to CytaNia, so it matches no other product's id.</summary>
    private const string Salt = "CytaNia.MachineIdentity.v1|";

    /// <summary>
    /// Lower-case hex SHA-256 of the Windows MachineGuid, or of the machine name and user SID when
    /// the registry cannot be read. Never throws.
    /// </summary>
    public static string Hash()
    {
        var seed = ReadMachineGuid();
        if (string.IsNullOrEmpty(seed))
            seed = Environment.MachineName + "|" + ReadUserSid();
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + seed)));
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception) { return null; }
    }

    private static string ReadUserSid()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value ?? Environment.UserName;
        }
        catch (Exception) { return Environment.UserName; }
    }
}
