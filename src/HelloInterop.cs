using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Security.Credentials.UI;
using WinRT;

namespace GarleTec;

// A view-free way to ask Windows for fingerprint/face verification for a given window in this
// desktop app, through the COM interop interface of UserConsentVerifier's activation factory.
static class HelloInterop
{
    /// <summary>
    /// This is the activatable class id passed to RoGetActivationFactory.
    /// </summary>
    const string VerifierClassId = "Windows.Security.Credentials.UI.UserConsentVerifier";

    /// One verification, straight through the activation factory: the factory is fetched with
    /// RoGetActivationFactory for the interop interface, and the returned asynchronous operation
    /// is wrapped as a task.
    public static Task<UserConsentVerificationResult> Verify(IntPtr hwnd, string message)
    {
        // Both HSTRINGs are deleted in the outer finally on every path. The length is in UTF-16
        // chars, as WindowsCreateString expects.
        Marshal.ThrowExceptionForHR(WindowsCreateString(VerifierClassId, VerifierClassId.Length, out var classId));
        Marshal.ThrowExceptionForHR(WindowsCreateString(message, message.Length, out var msg));
        try
        {
            var iid = typeof(IUserConsentVerifierInterop).GUID;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(classId, ref iid, out var factory));
            try
            {
                var verifier = (IUserConsentVerifierInterop)Marshal.GetObjectForIUnknown(factory);
                // This iid tells the method which interface op must carry, and it has to match the
                // type given to FromAbi.
                var operationIid = new Guid("FD596FFD-2318-558F-9DBE-D21DF43764A5"); // IAsyncOperation<UserConsentVerificationResult>
                Marshal.ThrowExceptionForHR(verifier.RequestVerificationForWindowAsync(hwnd, msg, ref operationIid, out var op));
                var async = MarshalInterface<IAsyncOperation<UserConsentVerificationResult>>.FromAbi(op);
                // This method owns the reference in op and releases it once the wrapper is made.
                Marshal.Release(op);
                return async.AsTask();
            }
            finally { Marshal.Release(factory); }
        }
        finally
        {
            WindowsDeleteString(msg);
            WindowsDeleteString(classId);
        }
    }

    /// The interop interface: window handle and message in, requested interface pointer out.
    [ComImport, Guid("39E050C3-4E74-441A-8DC0-B81104DF949C"), InterfaceType(ComInterfaceType.InterfaceIsIInspectable)]
    interface IUserConsentVerifierInterop
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int, so the caller raises it with
        /// ThrowExceptionForHR. The IInspectable base puts this method after that interface's own
        /// slots.
        /// </summary>
        [PreserveSig]
        int RequestVerificationForWindowAsync(IntPtr appWindow, IntPtr message, ref Guid riid, out IntPtr asyncOperation);
    }

    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory")]
    static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll", EntryPoint = "WindowsCreateString")]
    static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string s, int len, out IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    static extern int WindowsDeleteString(IntPtr hstring);
}
