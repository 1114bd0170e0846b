/*
 * Checks that an executable has a valid Authenticode signature whose signing certificate names
 * Microsoft Corporation, and throws InvalidDataException otherwise. VerifyMicrosoft marshals a
 * file description into unmanaged memory and calls WinVerifyTrust. It then follows the returned
 * state data to the first signer's certificate, copies its encoded bytes and compares the
 * certificate's simple name. The structs mirror the native layouts these calls read and write.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;

namespace Titan.Desktop;

// WinVerifyTrust prüft Authenticode einschließlich Revokation der gesamten Kette.
internal static class TrustedInstaller {
    public static void VerifyMicrosoft(string path) {
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
        // The unmanaged block holds a pointer to a native copy of the path string;
        // DestroyStructure in the outer finally frees that string before FreeHGlobal frees the
        // block.
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try {
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new TrustData {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UiChoice = 2,
                RevocationChecks = 1,
                UnionChoice = 1,
                File = filePointer,
                StateAction = 1
            };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            try {
                // Any nonzero result means verification failed, and no signer is inspected.
                if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0) throw new InvalidDataException("Die Signatur des Microsoft-Installers ist nicht vertrauenswürdig.");
                // Signer index 0 with no countersigner selects the primary signer, and the first
                // entry of its certificate array is read as the signing certificate.
                var signer = WTHelperGetProvSignerFromChain(WTHelperProvDataFromStateData(data.StateData), 0, false, 0);
                if (signer == nint.Zero) throw new InvalidDataException("Signaturaussteller fehlt.");
                var description = Marshal.PtrToStructure<ProviderSigner>(signer);
                if (description.CertificateCount == 0 || description.Certificates == nint.Zero) throw new InvalidDataException("Signaturzertifikat fehlt.");
                var providerCertificate = Marshal.PtrToStructure<ProviderCertificate>(description.Certificates);
                var certificate = Marshal.PtrToStructure<CertificateContext>(providerCertificate.Certificate);
                // The native certificate bytes are copied into a managed array so the certificate
                // can be loaded before the state is released.
                var encoded = new byte[certificate.Length];
                Marshal.Copy(certificate.Encoded, encoded, 0, encoded.Length);
                using var signingCertificate = X509CertificateLoader.LoadCertificate(encoded);
                // The comparison is exact and case-sensitive on the subject's simple name.
                if (signingCertificate.GetNameInfo(X509NameType.SimpleName, false) != "Microsoft Corporation")
                    throw new InvalidDataException("Der Installer ist nicht von Microsoft signiert.");
            } finally {
                // The same call runs again in a finally with a different state action, so the
                // state data kept by the first call is released even when a check throws.
                data.StateAction = 2;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
        } finally {
            Marshal.DestroyStructure<TrustFile>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    /// <summary>
    /// The fields follow the native order exactly; adding, removing or reordering any of them would
    /// shift the offsets the native call reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData {
        public uint Size;
        public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData, UrlReference;
        public uint ProviderFlags, UiContext;
        public nint SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public nint FileHandle, KnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(nint providerData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderSigner { public uint Size; public FILETIME VerifyAsOf; public uint CertificateCount; public nint Certificates; }
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderCertificate { public uint Size; public nint Certificate; }
    [StructLayout(LayoutKind.Sequential)]
    private struct CertificateContext { public uint Encoding; public nint Encoded; public uint Length; }
}
