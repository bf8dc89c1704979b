/*
 * Joins the machine name, user name, OS version string and processor count with "|" and hashes the
 * UTF-8 bytes with SHA-256, giving 64 lowercase hex characters. Another user on the same computer
 * therefore gets a different value.
 */
using System.Security.Cryptography;
using System.Text;

namespace TipificadorPDF.Core.Licensing;

public static class MachineFingerprint
{
    public static string Compute()
    {
        var raw = string.Join("|",
            Environment.MachineName,
            Environment.UserName,
            Environment.OSVersion.VersionString,
            Environment.ProcessorCount.ToString());
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
