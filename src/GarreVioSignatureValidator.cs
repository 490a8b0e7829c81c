/*
 * Checks that an executable carries a signature Windows accepts and that its signing certificate
 * matches the configured expectations, throwing InvalidOperationException with the product name in
 * the message on any failure. ValidateSignedExecutable first checks that the file exists and has
 * the .exe extension, then runs WinVerifyTrust through WinVerifyTrustFile, then reads the signer
 * certificate. Expected thumbprints come from the first non-blank of an environment variable, a
 * text file and a built-in list. When that value yields at least one thumbprint, the certificate
 * must match one of them and the subject is never checked. The native structures are copied into
 * unmanaged memory that is freed after the call.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace VALDAZA.Updater;

internal static class GarreVioSignatureValidator
{
    /// <summary>
    /// Separated list used only when neither the environment variable nor the thumbprint file gives
    /// a non-blank value.
    /// </summary>
    private const string DefaultOfficialThumbprint = "ac19facd1f3d455c987a0dee9f5073c910fdf6bb;59a4302bceaf8019e27e13b0590358569d617898";
    /// <summary>
    /// Both rule files live here; either file may be absent, and TryReadText then returns null so
    /// the next source is used.
    /// </summary>
    private static readonly string ConfigDirectory = @"C:\VALDAZASistemasIntegrados\Config";
    private static readonly string ThumbprintPath = Path.Combine(ConfigDirectory, "valdaza_codesigning_thumbprint.txt");
    private static readonly string SubjectContainsPath = Path.Combine(ConfigDirectory, "valdaza_codesigning_subject_contains.txt");
    /// <summary>
    /// Action GUID passed to WinVerifyTrust to select the generic Authenticode verification policy.
    /// </summary>
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    public static void ValidateSignedExecutable(string filePath, string productName)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new InvalidOperationException($"{productName}: executável não encontrado para validação de assinatura.");

        if (!string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{productName}: arquivo rejeitado por não ser executável .exe.");

        // Any nonzero status rejects the file, whether it is unsigned, has a bad signature or has
        // an untrusted chain.
        var trustResult = WinVerifyTrustFile(filePath);
        if (trustResult != 0)
            throw new InvalidOperationException($"{productName}: assinatura digital ausente, inválida ou não confiável pelo Windows.");

        X509Certificate2 certificate;
        try
        {
            // Reads the certificate embedded in the file's signature and wraps it so Thumbprint
            // and Subject are available; any read failure becomes the message below.
            certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
        }
        catch
        {
            throw new InvalidOperationException($"{productName}: não foi possível ler o certificado digital.");
        }

        // The environment variable wins over the file, and the file wins over the default; the
        // chosen value is trimmed.
        var thumbprintRule = FirstConfiguredValue(
            Environment.GetEnvironmentVariable("VALDAZA_CODESIGNING_THUMBPRINT"),
            TryReadText(ThumbprintPath),
            DefaultOfficialThumbprint);

        // The list is empty only when the chosen value holds nothing but separators, such as ";;".
        // Only then is the subject rule below used.
        var expectedThumbprints = GetConfiguredThumbprints(thumbprintRule);
        if (expectedThumbprints.Length > 0)
        {
            // Thumbprint gives hex with no separators, and the comparison ignores case, so a
            // configured "aa:bb" still matches "AABB".
            var actualThumbprint = NormalizeThumbprint(certificate.Thumbprint);
            if (!expectedThumbprints.Contains(actualThumbprint, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{productName}: certificado diferente dos certificados oficiais VALDAZA configurados.");

            // A thumbprint match is final; the subject rule is skipped.
            return;
        }

        var subjectRule = FirstConfiguredValue(
            Environment.GetEnvironmentVariable("VALDAZA_CODESIGNING_SUBJECT_CONTAINS"),
            TryReadText(SubjectContainsPath),
            "VALDAZA");

        if (!SubjectMatches(certificate.Subject, subjectRule))
            throw new InvalidOperationException($"{productName}: certificado assinado, porém fora do padrão esperado da VALDAZA.");
    }

    /// <summary>
    /// A blank rule accepts any subject. Otherwise any single token that appears in the subject is
    /// enough; for example, the rule "Foo;Bar" accepts "CN=Bar Ltd".
    /// </summary>
    private static bool SubjectMatches(string subject, string rule)
    {
        if (string.IsNullOrWhiteSpace(rule))
            return true;

        foreach (var token in rule.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (string.IsNullOrWhiteSpace(token))
                continue;

            if (subject.Contains(token, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Splits on ';', ',' or '|', normalizes each token, drops empty ones and removes duplicates
    /// without regard to case; for example, "AA:BB, aabb" yields one entry, "AABB".
    /// </summary>
    private static string[] GetConfiguredThumbprints(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<string>();

        return value
            .Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeThumbprint)
            .Where(token => !string.IsNullOrWhiteSpace(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string if every value is null or
    /// blank.
    /// </summary>
    private static string FirstConfiguredValue(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Swallows any read error and returns null, so an unreadable file acts like a missing one.
    /// </summary>
    private static string? TryReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes spaces, colons and hyphens so copied thumbprint formats compare equal. Case is kept,
    /// and the callers compare without regard to case.
    /// </summary>
    private static string NormalizeThumbprint(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Replace(" ", string.Empty)
            .Replace(":", string.Empty)
            .Replace("-", string.Empty)
            .Trim();
    }

    /// <summary>
    /// Returns the raw WinVerifyTrust status, where zero means the signature was accepted.
    /// </summary>
    private static int WinVerifyTrustFile(string fileName)
    {
        using var fileInfo = new WINTRUST_FILE_INFO(fileName);
        var data = new WINTRUST_DATA();
        var actionId = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        IntPtr fileInfoPtr = IntPtr.Zero;
        IntPtr dataPtr = IntPtr.Zero;

        try
        {
            // fileInfo must be copied into unmanaged memory and its address stored in data.pFile
            // before data is copied. Otherwise the native side sees a null file pointer.
            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(fileInfo));
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            data.pFile = fileInfoPtr;

            dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(data));
            Marshal.StructureToPtr(data, dataPtr, false);

            return WinVerifyTrust(IntPtr.Zero, ref actionId, dataPtr);
        }
        finally
        {
            // Frees both blocks, whether the call returns or throws; the path string is freed
            // afterwards, when the using declaration disposes fileInfo.
            if (dataPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(dataPtr);

            if (fileInfoPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// Sequential layout that mirrors the native file-info structure; cbStruct holds its marshalled
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WINTRUST_FILE_INFO : IDisposable
    {
        public int cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
        public IntPtr pcwszFilePath;
        public IntPtr hFile = IntPtr.Zero;
        public IntPtr pgKnownSubject = IntPtr.Zero;

        public WINTRUST_FILE_INFO(string filePath)
        {
            // The path is copied into COM task memory. This object owns that copy and must be
            // disposed to release it.
            pcwszFilePath = Marshal.StringToCoTaskMemUni(filePath);
        }

        public void Dispose()
        {
            if (pcwszFilePath != IntPtr.Zero)
            {
                // The pointer is zeroed after freeing so that a second Dispose call does nothing.
                Marshal.FreeCoTaskMem(pcwszFilePath);
                pcwszFilePath = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Sequential mirror of the native WINTRUST_DATA; the nullable string field is marshalled as a
    /// pointer to a Unicode string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WINTRUST_DATA
    {
        public int cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
        public IntPtr pPolicyCallbackData = IntPtr.Zero;
        public IntPtr pSIPClientData = IntPtr.Zero;
        public int dwUIChoice = 2; // WTD_UI_NONE
        public int fdwRevocationChecks = 0; // WTD_REVOKE_NONE: evita depender de rede/CRL externa para o algoritmo atual.
        public int dwUnionChoice = 1; // WTD_CHOICE_FILE
        public IntPtr pFile = IntPtr.Zero;
        /// <summary>
        /// A zero state action means verify only; no state handle is kept, so no closing call is
        /// needed.
        /// </summary>
        public int dwStateAction = 0;
        public IntPtr hWVTStateData = IntPtr.Zero;
        public string? pwszURLReference = null;
        public int dwProvFlags = 0x00000010; // WTD_REVOCATION_CHECK_NONE
        public int dwUIContext = 0;
        public IntPtr pSignatureSettings = IntPtr.Zero;
    }
}
