// Stand-in for Windows DPAPI (the System.Security.Cryptography.ProtectedData package), which only
// throws PlatformNotSupportedException off Windows. Compiled into the tests when not on Windows; it
// hands the work to ASP.NET Core Data Protection with keys kept under this user's LocalApplicationData.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    static readonly Lazy<IDataProtector> protector = new(() => DataProtectionProvider.Create(new IO.DirectoryInfo(
        IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DataProtection-Keys"))).CreateProtector("ProtectedData"));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) => protector.Value.Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) => protector.Value.Unprotect(encryptedData);
}
