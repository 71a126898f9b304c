/*
 * Stores, reads and deletes generic-password keychain items keyed by a service and account pair,
 * by calling the macOS Security and CoreFoundation C functions directly. The static constructor
 * loads both frameworks once and resolves the constant pointers every query needs, and IsAvailable
 * reports whether that worked, so callers should check it before using the other methods. Save,
 * Load and Delete each start from the dictionary built by BuildBaseQuery, add their own keys, call
 * one SecItem function, and release in a finally block each CF object they created. Save tries an
 * add first and switches to an update only when the item already exists.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace NorlaRix.Core.Mac.Auth;

/// <summary>
/// Direct P/Invoke onto the macOS Security and CoreFoundation C APIs. The library handles are
/// loaded with <see cref="NativeLibrary.Load(string)"/> and the few needed exported symbols are
/// dereferenced with <see cref="Marshal.ReadIntPtr(System.IntPtr)"/>.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class KeychainInterop
{
    /// <summary>
    /// The same absolute path serves both the DllImport declarations and NativeLibrary.Load, so the
    /// functions and the exported symbols come from one framework binary.
    /// </summary>
    private const string CoreFoundationPath =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private const string SecurityPath =
        "/System/Library/Frameworks/Security.framework/Security";

    /// <summary>
    /// Passed to CFStringCreateWithCString as the encoding of the incoming bytes, which matches the
    /// UTF-8 that string parameters are marshalled as on macOS.
    /// </summary>
    private const uint EncodingUtf8 = 0x08000100;

    /// <summary>
    /// OSStatus results compared against below: Save uses the duplicate code to choose the update
    /// path, Delete turns not-found into success, and Load returns not-found for empty data.
    /// </summary>
    public const int ErrSecSuccess = 0;
    public const int ErrSecItemNotFound = -25300;
    public const int ErrSecDuplicateItem = -25299;
    public const int ErrSecAuthFailed = -25293;
    public const int ErrSecUserCanceled = -128;

    private static readonly nint CoreFoundationHandle;
    private static readonly nint SecurityHandle;

    /// <summary>
    /// Pointer values read from the Security and CoreFoundation exports in the static constructor;
    /// they stay zero if that initialization threw.
    /// </summary>
    private static readonly nint KSecClass;
    private static readonly nint KSecClassGenericPassword;
    private static readonly nint KSecAttrService;
    private static readonly nint KSecAttrAccount;
    private static readonly nint KSecAttrLabel;
    private static readonly nint KSecValueData;
    private static readonly nint KSecReturnData;
    private static readonly nint KSecMatchLimit;
    private static readonly nint KSecMatchLimitOne;
    /// <summary>
    /// These two hold the addresses of the callback structs themselves, because
    /// CFDictionaryCreateMutable takes pointers to them; with these callbacks the dictionary
    /// retains what it stores.
    /// </summary>
    private static readonly nint KCFTypeDictionaryKeyCallBacks;
    private static readonly nint KCFTypeDictionaryValueCallBacks;
    private static readonly nint KCFBooleanTrue;

    [DllImport(CoreFoundationPath)]
    private static extern nint CFStringCreateWithCString(nint allocator, string value, uint encoding);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDictionaryCreateMutable(nint allocator, nint capacity, nint keyCallBacks, nint valueCallBacks);

    [DllImport(CoreFoundationPath)]
    private static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDataGetBytePtr(nint data);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDataGetLength(nint data);

    [DllImport(CoreFoundationPath)]
    private static extern void CFRelease(nint cf);

    /// <summary>
    /// The result pointer is passed as zero, so the add returns only a status and no item.
    /// </summary>
    [DllImport(SecurityPath)]
    private static extern int SecItemAdd(nint attributes, nint result);

    /// <summary>
    /// On success the out value is an owned CF object that Load must release.
    /// </summary>
    [DllImport(SecurityPath)]
    private static extern int SecItemCopyMatching(nint query, out nint result);

    [DllImport(SecurityPath)]
    private static extern int SecItemUpdate(nint query, nint attributesToUpdate);

    [DllImport(SecurityPath)]
    private static extern int SecItemDelete(nint query);

    [DllImport(CoreFoundationPath)]
    private static extern nint CFDictionaryGetValue(nint dictionary, nint key);

    /// <summary>True when every native entry point and exported constant resolved.</summary>
    public static bool IsAvailable { get; }

    /// <summary>
    /// Any exception from loading or resolving a symbol is caught, leaving IsAvailable false and
    /// the remaining pointer fields at zero.
    /// </summary>
    static KeychainInterop()
    {
        try
        {
            CoreFoundationHandle = NativeLibrary.Load(CoreFoundationPath);
            SecurityHandle = NativeLibrary.Load(SecurityPath);

            // Each of these exports is a variable holding a CFString pointer, so its stored value
            // is read rather than its address.
            KSecClass = Deref(SecurityHandle, "kSecClass");
            KSecClassGenericPassword = Deref(SecurityHandle, "kSecClassGenericPassword");
            KSecAttrService = Deref(SecurityHandle, "kSecAttrService");
            KSecAttrAccount = Deref(SecurityHandle, "kSecAttrAccount");
            KSecAttrLabel = Deref(SecurityHandle, "kSecAttrLabel");
            KSecValueData = Deref(SecurityHandle, "kSecValueData");
            KSecReturnData = Deref(SecurityHandle, "kSecReturnData");
            KSecMatchLimit = Deref(SecurityHandle, "kSecMatchLimit");
            KSecMatchLimitOne = Deref(SecurityHandle, "kSecMatchLimitOne");

            // The callback addresses are the symbols themselves; the CF type references below
            // (kCFBooleanTrue) are exported objects whose value is read out.
            KCFTypeDictionaryKeyCallBacks = NativeLibrary.GetExport(CoreFoundationHandle, "kCFTypeDictionaryKeyCallBacks");
            KCFTypeDictionaryValueCallBacks = NativeLibrary.GetExport(CoreFoundationHandle, "kCFTypeDictionaryValueCallBacks");
            KCFBooleanTrue = Deref(CoreFoundationHandle, "kCFBooleanTrue");

            IsAvailable = true;
        }
        catch (Exception)
        {
            // Initialization failure is reported through IsAvailable instead of a
            // TypeInitializationException on first use.
            IsAvailable = false;
        }
    }

    /// <summary>Returns the pointer stored at the exported symbol <paramref name="symbol"/>.</summary>
    private static nint Deref(nint library, string symbol)
    {
        // GetExport returns the address of the exported variable, and it throws if the symbol is
        // missing, which the static constructor catches.
        nint symbolPtr = NativeLibrary.GetExport(library, symbol);
        // Reads the pointer-sized value stored at that address, which is the CF object the symbol
        // refers to.
        return Marshal.ReadIntPtr(symbolPtr);
    }

    /// <summary>
    /// Adds the item, or updates it in place if the (service, account) pair already exists.
    /// Returns the OSStatus.
    /// </summary>
    public static int Save(string service, string account, string label, byte[] payload)
    {
        // Zero marks that there is nothing to release, so the finally block can run whatever step
        // failed.
        nint query = IntPtr.Zero;
        nint update = IntPtr.Zero;
        nint data = IntPtr.Zero;
        try
        {
            query = BuildBaseQuery(service, account);
            data = CFDataCreate(IntPtr.Zero, payload, payload.Length);
            if (data == IntPtr.Zero)
                return ErrSecAuthFailed;

            // A separate dictionary is used for the add, which leaves query unchanged for use as
            // the match query in SecItemUpdate.
            nint addAttrs = CFDictionaryCreateMutable(IntPtr.Zero, 0, KCFTypeDictionaryKeyCallBacks, KCFTypeDictionaryValueCallBacks);
            try
            {
                CopyInto(addAttrs, query);
                CFDictionarySetValue(addAttrs, KSecValueData, data);
                SetString(addAttrs, KSecAttrLabel, label);

                // Every status except a duplicate, success included, is returned directly; only a
                // duplicate falls through to the update.
                int status = SecItemAdd(addAttrs, IntPtr.Zero);
                if (status != ErrSecDuplicateItem)
                    return status;
            }
            finally
            {
                // Releasing addAttrs leaves data usable, because this method still holds its own
                // reference from CFDataCreate.
                CFRelease(addAttrs);
            }

            // The update carries only the new data, so on an existing item the label passed in is
            // not applied.
            update = CFDictionaryCreateMutable(IntPtr.Zero, 0, KCFTypeDictionaryKeyCallBacks, KCFTypeDictionaryValueCallBacks);
            CFDictionarySetValue(update, KSecValueData, data);
            return SecItemUpdate(query, update);
        }
        finally
        {
            // The update, data and query are each released here only if they were created, on
            // success and failure alike.
            if (update != IntPtr.Zero)
                CFRelease(update);
            if (data != IntPtr.Zero)
                CFRelease(data);
            if (query != IntPtr.Zero)
                CFRelease(query);
        }
    }

    /// <summary>Loads the stored payload, or returns null with the OSStatus when not found.</summary>
    public static int Load(string service, string account, out byte[]? payload)
    {
        // payload stays null on every path except the final success.
        payload = null;
        nint query = IntPtr.Zero;
        nint result = IntPtr.Zero;
        try
        {
            query = BuildBaseQuery(service, account);
            // Asks for the item's bytes and at most one match, so the result is a single CFData.
            CFDictionarySetValue(query, KSecReturnData, KCFBooleanTrue);
            CFDictionarySetValue(query, KSecMatchLimit, KSecMatchLimitOne);

            int status = SecItemCopyMatching(query, out result);
            // A failing status such as ErrSecItemNotFound is passed back unchanged, with payload
            // null.
            if (status != ErrSecSuccess || result == IntPtr.Zero)
                return status;

            nint length = CFDataGetLength(result);
            nint bytes = CFDataGetBytePtr(result);
            int count = (int)length;
            // An item whose stored data is empty is reported as not found rather than returned as
            // an empty array.
            if (count <= 0 || bytes == IntPtr.Zero)
                return ErrSecItemNotFound;

            payload = new byte[count];
            // The bytes are copied into managed memory before the finally block releases the
            // CFData that owns them.
            Marshal.Copy(bytes, payload, 0, count);
            return ErrSecSuccess;
        }
        finally
        {
            if (result != IntPtr.Zero)
                CFRelease(result);
            if (query != IntPtr.Zero)
                CFRelease(query);
        }
    }

    /// <summary>Deletes the stored item. Missing items are not an error.</summary>
    public static int Delete(string service, string account)
    {
        nint query = IntPtr.Zero;
        try
        {
            query = BuildBaseQuery(service, account);
            int status = SecItemDelete(query);
            // A missing item counts as success, so deleting twice returns ErrSecSuccess both
            // times.
            return status == ErrSecItemNotFound ? ErrSecSuccess : status;
        }
        finally
        {
            if (query != IntPtr.Zero)
                CFRelease(query);
        }
    }

    /// <summary>
    /// The returned dictionary is owned by the caller, which must release it.
    /// </summary>
    private static nint BuildBaseQuery(string service, string account)
    {
        nint dict = CFDictionaryCreateMutable(IntPtr.Zero, 0, KCFTypeDictionaryKeyCallBacks, KCFTypeDictionaryValueCallBacks);
        CFDictionarySetValue(dict, KSecClass, KSecClassGenericPassword);
        SetString(dict, KSecAttrService, service);
        SetString(dict, KSecAttrAccount, account);
        return dict;
    }

    /// <summary>Creates a CFString and stores it under <paramref name="key"/>, releasing the string.</summary>
    private static void SetString(nint dictionary, nint key, string value)
    {
        // value is marshalled as a UTF-8 C string; if creation fails, the key is left unset.
        nint str = CFStringCreateWithCString(IntPtr.Zero, value, EncodingUtf8);
        if (str == IntPtr.Zero)
            return;
        try
        {
            // The dictionary retains str, so releasing it afterwards still leaves the value
            // stored.
            CFDictionarySetValue(dictionary, key, str);
        }
        finally
        {
            CFRelease(str);
        }
    }

    /// <summary>
    /// Copies the class, service and account from the query, so the add and the update address the
    /// same item.
    /// </summary>
    private static void CopyInto(nint target, nint source)
    {
        CFDictionarySetValue(target, KSecClass, KSecClassGenericPassword);
        CopyValue(target, source, KSecAttrService);
        CopyValue(target, source, KSecAttrAccount);
    }

    private static void CopyValue(nint target, nint source, nint key)
    {
        // CFDictionaryGetValue does not hand over ownership, so the value is not released here; a
        // key missing from source is skipped.
        nint value = CFDictionaryGetValue(source, key);
        if (value != IntPtr.Zero)
            CFDictionarySetValue(target, key, value);
    }
}
