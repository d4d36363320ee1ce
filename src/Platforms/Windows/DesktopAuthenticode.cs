/*
 * Verifies an installer's Authenticode signature through wintrust.dll and then checks who signed
 * it. Check builds the native file and trust structures in unmanaged memory and asks
 * WinVerifyTrust for a verdict. On success it walks the provider state down to the signing
 * certificate, which IsPublisher compares against DesktopUpdater.Publisher. The verifier state
 * opened by the verify call is closed by a second call in the finally block, after which the
 * unmanaged buffers are freed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ObdeTro.Mobile.Platforms.Windows;

/// <summary>
/// Check itself yields only Valid, Unsigned, Untrusted or WrongPublisher.
/// </summary>
internal enum DesktopInstallerCheck
{
    Valid,
    Missing,
    TooLarge,
    ShaMismatch,
    WrongVersion,
    Unsigned,
    Untrusted,
    WrongPublisher
}

/// <summary>
/// The one check Windows offers for proving who published a file: its digital signature.
/// </summary>
internal static class DesktopAuthenticode
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint UiNone = 2;
    private const uint ChoiceFile = 1;
    private const uint StateVerify = 1;
    private const uint StateClose = 2;
    private const uint RevokeNone = 0;
    private const uint RevokeWholeChain = 1;
    private const uint RevocationCheckNone = 0x00000010;
    private const uint RevocationExcludeRoot = 0x00000080;
    private const uint DisableMd2Md4 = 0x00002000;

    /// <summary>TRUST_E_NOSIGNATURE.</summary>
    private const int NoSignature = unchecked((int)0x800B0100);
    private const int SubjectFormUnknown = unchecked((int)0x800B0003);
    private const int ProviderUnknown = unchecked((int)0x800B0001);

    /// <summary>
    /// Checks the open installer against Windows's signature verifier. Verifying from the
    /// handle the caller opened means what Windows verifies is exactly the file the caller
    /// holds open. <paramref name="online"/> decides whether revocation is looked up for the
    /// chain (without the root) or not at all.
    /// </summary>
    internal static DesktopInstallerCheck Check(FileStream file, string path, bool online)
    {
        // The native structure holds only a pointer, so the path is copied into unmanaged memory
        // and freed in the finally block.
        var pathPointer = Marshal.StringToCoTaskMemUni(path);
        var info = new WinTrustFileInfo
        {
            Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = pathPointer,
            File = file.SafeFileHandle.DangerousGetHandle()
        };
        // WinTrustData points at this buffer rather than at the managed struct, so info is copied
        // into it before the verify call.
        var infoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        // Online, the provider flags are 0x2000 | 0x80 = 0x2080 and revocation covers the chain;
        // offline, they are 0x2000 | 0x10 = 0x2010 and revocation is off.
        var data = new WinTrustData
        {
            Size = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = UiNone,
            RevocationChecks = online ? RevokeWholeChain : RevokeNone,
            UnionChoice = ChoiceFile,
            FileInfo = infoPointer,
            StateAction = StateVerify,
            ProviderFlags = DisableMd2Md4 | (online ? RevocationExcludeRoot : RevocationCheckNone)
        };
        // A local copy is needed because a static readonly field cannot be passed by ref.
        var action = GenericVerifyV2;
        bool stateOpen = false;

        try
        {
            Marshal.StructureToPtr(info, infoPointer, false);
            var result = WinVerifyTrust(-1, ref action, ref data);
            // Once the verify call has returned, its state must be released with StateClose, so
            // the flag is set before any early return.
            stateOpen = true;

            // These three codes mean no signature the verifier recognises; any other non-zero code
            // means the signature failed verification.
            if (result == ProviderUnknown || result == SubjectFormUnknown || result == NoSignature)
                return DesktopInstallerCheck.Unsigned;
            if (result != 0)
                return DesktopInstallerCheck.Untrusted;
            var state = WTHelperProvDataFromStateData(data.StateData);
            // Signer index 0 without a countersigner is the primary signer, and certificate index
            // 0 of its chain is the signing certificate; a zero at any step ends in Untrusted.
            var signer = state == 0 ? 0 : WTHelperGetProvSignerFromChain(state, 0, false, 0);
            var provider = signer == 0 ? 0 : WTHelperGetProvCertFromChain(signer, 0);
            // The provider certificate record begins with a size field padded to pointer width, so
            // the context pointer is read one pointer past its start.
            var context = provider == 0 ? IntPtr.Zero : Marshal.ReadIntPtr(provider, IntPtr.Size);
            if (context == 0) return DesktopInstallerCheck.Untrusted;
            using var certificate = new X509Certificate2(context);
            return IsPublisher(certificate.SubjectName)
                ? DesktopInstallerCheck.Valid : DesktopInstallerCheck.WrongPublisher;
        }
        finally
        {
            if (stateOpen)
            {
                data.StateAction = StateClose;
                WinVerifyTrust(-1, ref action, ref data);
            }
            Marshal.FreeCoTaskMem(infoPointer);
            Marshal.FreeCoTaskMem(pathPointer);
            // Keeps the stream, and so its handle, from being finalised while native code used the
            // raw handle value.
            GC.KeepAlive(file);
        }
    }

    /// <summary>
    /// Both the organisation name and the common name must be present, each exactly once and
    /// each carrying the company's name; a subject with multi-valued parts is rejected.
    /// </summary>
    internal static bool IsPublisher(X500DistinguishedName subject)
    {
        bool organization = false, commonName = false;
        foreach (var item in subject.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (item.HasMultipleElements) return false;
            var type = item.GetSingleElementType().Value;
            if (type != "2.5.4.10" && type != "2.5.4.3") continue;
            if (item.GetSingleElementValue() != DesktopUpdater.Publisher) return false;
            if (type == "2.5.4.10") organization = true; else commonName = true;
        }
        return organization && commonName;
    }

    /// <summary>
    /// Field order and types mirror the native WINTRUST_DATA layout that WinVerifyTrust reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint Size;
        public IntPtr FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)] private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr providerData, uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificateIndex);
}
