/*
 * Keeps named secrets as generic-password items in the macOS Keychain: one item per name, all
 * under a single service string, which is com.evrizo.credentials unless a test passes another.
 * Every public call builds a Core Foundation query dictionary through Query and calls one or two
 * Security functions. Item-not-found becomes null, false or an empty list, and any other nonzero
 * status becomes a SecretStoreException. Native resolves the Security constants when the type
 * initializes and converts between CF strings or data and managed values. A process-wide lock
 * serializes all Keychain calls, and the async methods just run the synchronous ones on the thread
 * pool.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

using Evrizo.Core.Abstractions;

namespace Evrizo.Infrastructure.Secrets;

[SupportedOSPlatform("macos")]
public sealed class MacKeychainSecretStore : IPlatformSecretStore
{
    private const string DefaultService = "com.evrizo.credentials";
    private const int ErrSecSuccess = 0;
    private const int ErrSecItemNotFound = -25300;
    /// <summary>
    /// Static, so calls from every instance in the process are serialized, whatever service each
    /// instance uses.
    /// </summary>
    private static readonly Lock Gate = new();
    private readonly string _service;

    public MacKeychainSecretStore() : this(DefaultService) { }
    internal MacKeychainSecretStore(string service) => _service = service;

    public string? Resolve(string name)
    {
        ValidateName(name);
        using var _ = Gate.EnterScope();
        // Class, service and account pin down one item. MatchLimitOne and ReturnData then ask for
        // its value as a single CFData object rather than its attributes.
        using var query = Query.ForAccount(_service, name);
        query.Set(Native.MatchLimit, Native.MatchLimitOne);
        query.Set(Native.ReturnData, Native.True);
        int status = Native.SecItemCopyMatching(query.Dictionary, out nint result);
        // A missing item is an ordinary miss, not an error, and result is never touched on this
        // path.
        if (status == ErrSecItemNotFound) return null;
        ThrowIfError(status, "read");
        // The returned object belongs to the caller, so it is released when the method exits,
        // after its bytes have been copied out and decoded as UTF-8.
        using var owned = new CfOwned(result);
        return Encoding.UTF8.GetString(Native.DataBytes(result));
    }

    public void Store(string name, string secret)
    {
        ValidateName(name);
        ArgumentNullException.ThrowIfNull(secret);
        using var _ = Gate.EnterScope();
        // Update-then-add: an existing item for this name gets its data replaced. Only when none
        // exists is a new item added, carrying the full identity plus the data.
        using var query = Query.ForAccount(_service, name);
        using var attributes = new Query();
        // The update dictionary carries only the new value; the search attributes stay in query.
        attributes.SetData(Native.ValueData, Encoding.UTF8.GetBytes(secret));
        int status = Native.SecItemUpdate(query.Dictionary, attributes.Dictionary);
        if (status == ErrSecItemNotFound)
        {
            using var add = Query.ForAccount(_service, name);
            add.SetData(Native.ValueData, Encoding.UTF8.GetBytes(secret));
            // The add's status replaces the update's, so ThrowIfError reports whichever call ran
            // last.
            status = Native.SecItemAdd(add.Dictionary, 0);
        }
        ThrowIfError(status, "write");
    }

    public bool Delete(string name)
    {
        ValidateName(name);
        using var _ = Gate.EnterScope();
        using var query = Query.ForAccount(_service, name);
        int status = Native.SecItemDelete(query.Dictionary);
        // False means no item had this name; any other failure status throws.
        if (status == ErrSecItemNotFound) return false;
        ThrowIfError(status, "delete");
        return true;
    }

    public IReadOnlyList<string> List()
    {
        // List takes no name, so there is nothing to validate; it matches every item of the
        // service.
        using var _ = Gate.EnterScope();
        using var query = Query.ForService(_service);
        // MatchLimitAll with ReturnAttributes makes the result a CFArray holding one attribute
        // dictionary per item.
        query.Set(Native.MatchLimit, Native.MatchLimitAll);
        query.Set(Native.ReturnAttributes, Native.True);
        int status = Native.SecItemCopyMatching(query.Dictionary, out nint result);
        // A service with no items gives an empty list, not an error.
        if (status == ErrSecItemNotFound) return [];
        ThrowIfError(status, "list");
        using var owned = new CfOwned(result);
        nint count = Native.CFArrayGetCount(result);
        var names = new List<string>((int)count);
        for (nint i = 0; i < count; i++)
        {
            nint item = Native.CFArrayGetValueAtIndex(result, i);
            // CFDictionaryGetValue returns 0 when the key is absent, so items without an account
            // name are skipped. The item dictionaries belong to the array and are not released one
            // by one.
            nint account = Native.CFDictionaryGetValue(item, Native.AttrAccount);
            if (account != 0) names.Add(Native.StringValue(account));
        }
        // The ordinal sort gives a culture-independent order.
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>
    /// The token only cancels before the delegate starts; a Keychain call that is already running
    /// is not interrupted.
    /// </summary>
    public Task<string?> ResolveAsync(string name, CancellationToken ct)
        => Task.Run(() => Resolve(name), ct);
    public Task StoreAsync(string name, string secret, CancellationToken ct)
        => Task.Run(() => Store(name, secret), ct);
    public Task<bool> DeleteAsync(string name, CancellationToken ct)
        => Task.Run(() => Delete(name), ct);
    public async Task<IReadOnlyList<string>> ListAsync(CancellationToken ct)
        => await Task.Run(List, ct).ConfigureAwait(false);

    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("secret name must be non-empty", nameof(name));
    }

    private void ThrowIfError(int status, string operation)
    {
        if (status == ErrSecSuccess) return;
        // The message carries the raw OSStatus and the operation name, and the exception carries
        // the service string.
        throw new SecretStoreException(_service, $"could not {operation} macOS Keychain item (OSStatus {status})");
    }

    /// <summary>
    /// Owns a mutable CF dictionary plus every CF string and data object it created for values.
    /// </summary>
    private sealed class Query : IDisposable
    {
        private readonly List<nint> _values = [];

        public Query()
        {
            // Zero allocator, capacity and callbacks mean the default allocator, no size limit,
            // and no retain or release of keys and values. That is why _values keeps the created
            // objects alive until Dispose.
            Dictionary = Native.CFDictionaryCreateMutable(0, 0, 0, 0);
            if (Dictionary == 0) throw new OutOfMemoryException();
        }

        public nint Dictionary { get; }

        public static Query ForService(string service)
        {
            var query = new Query();
            query.Set(Native.Class, Native.ClassGenericPassword);
            query.SetString(Native.AttrService, service);
            return query;
        }

        public static Query ForAccount(string service, string account)
        {
            var query = ForService(service);
            query.SetString(Native.AttrAccount, account);
            return query;
        }

        public void Set(nint key, nint value) => Native.CFDictionarySetValue(Dictionary, key, value);

        public void SetString(nint key, string value)
        {
            nint string_ = Native.String(value);
            _values.Add(string_);
            Set(key, string_);
        }

        public void SetData(nint key, byte[] value)
        {
            nint data = Native.CFDataCreate(0, value, value.Length);
            if (data == 0) throw new OutOfMemoryException();
            _values.Add(data);
            Set(key, data);
        }

        public void Dispose()
        {
            // The dictionary is released first, then the objects it referenced. The Native
            // constants used as keys or values are not owned here and are never released.
            Native.CFRelease(Dictionary);
            foreach (nint value in _values) Native.CFRelease(value);
        }
    }

    /// <summary>
    /// Releases a caller-owned CF result on dispose, and leaves a zero handle alone.
    /// </summary>
    private sealed class CfOwned(nint value) : IDisposable
    {
        public void Dispose()
        {
            if (value != 0) Native.CFRelease(value);
        }
    }

    private static class Native
    {
        private const string Security = "/System/Library/Frameworks/Security.framework/Security";
        private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private const uint Utf8 = 0x08000100;

        [DllImport(Security)] public static extern int SecItemCopyMatching(nint query, out nint result);
        [DllImport(Security)] public static extern int SecItemAdd(nint attributes, nint result);
        [DllImport(Security)] public static extern int SecItemUpdate(nint query, nint attributesToUpdate);
        [DllImport(Security)] public static extern int SecItemDelete(nint query);

        [DllImport(CoreFoundation)] public static extern nint CFDictionaryCreateMutable(nint allocator, nint capacity, nint keyCallBacks, nint valueCallBacks);
        [DllImport(CoreFoundation)] public static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);
        [DllImport(CoreFoundation)] public static extern nint CFDictionaryGetValue(nint dictionary, nint key);
        [DllImport(CoreFoundation)] public static extern nint CFArrayGetCount(nint array);
        [DllImport(CoreFoundation)] public static extern nint CFArrayGetValueAtIndex(nint array, nint index);
        [DllImport(CoreFoundation)] public static extern nint CFStringCreateWithCString(nint allocator, string value, uint encoding);
        [DllImport(CoreFoundation)] public static extern nint CFStringGetLength(nint value);
        [DllImport(CoreFoundation)] public static extern nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);
        [DllImport(CoreFoundation)] [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CFStringGetCString(nint value, nint buffer, nint bufferSize, uint encoding);
        [DllImport(CoreFoundation)] public static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);
        [DllImport(CoreFoundation)] public static extern nint CFDataGetLength(nint value);
        [DllImport(CoreFoundation)] public static extern nint CFDataGetBytePtr(nint value);
        [DllImport(CoreFoundation)] public static extern void CFRelease(nint value);

        /// <summary>
        /// These handle fields are declared before the constants, so static initialization, which
        /// runs in textual order, loads the libraries before Constant reads from them.
        /// </summary>
        private static readonly nint SecurityHandle =
            NativeLibrary.Load("/System/Library/Frameworks/Security.framework/Security");
        private static readonly nint CoreFoundationHandle =
            NativeLibrary.Load("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation");
        public static readonly nint Class = Constant(SecurityHandle, "kSecClass");
        public static readonly nint ClassGenericPassword = Constant(SecurityHandle, "kSecClassGenericPassword");
        public static readonly nint AttrService = Constant(SecurityHandle, "kSecAttrService");
        public static readonly nint AttrAccount = Constant(SecurityHandle, "kSecAttrAccount");
        public static readonly nint ValueData = Constant(SecurityHandle, "kSecValueData");
        public static readonly nint MatchLimit = Constant(SecurityHandle, "kSecMatchLimit");
        public static readonly nint MatchLimitOne = Constant(SecurityHandle, "kSecMatchLimitOne");
        public static readonly nint MatchLimitAll = Constant(SecurityHandle, "kSecMatchLimitAll");
        public static readonly nint ReturnData = Constant(SecurityHandle, "kSecReturnData");
        public static readonly nint ReturnAttributes = Constant(SecurityHandle, "kSecReturnAttributes");
        public static readonly nint True = Constant(CoreFoundationHandle, "kCFBooleanTrue");

        /// <summary>
        /// GetExport returns the address of the exported global, and ReadIntPtr dereferences it to
        /// get the CF object the constant points to.
        /// </summary>
        private static nint Constant(nint library, string name)
            => Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));

        public static nint String(string value)
        {
            nint result = CFStringCreateWithCString(0, value, Utf8);
            // A zero result means Core Foundation could not build the string, and it surfaces as
            // an ArgumentException.
            if (result == 0) throw new ArgumentException("value is not valid UTF-8");
            return result;
        }

        public static string StringValue(nint value)
        {
            // Sizes the buffer for the longest UTF-8 encoding of the string's length, plus one
            // byte for the terminating NUL that CFStringGetCString writes.
            nint capacity = CFStringGetMaximumSizeForEncoding(CFStringGetLength(value), Utf8) + 1;
            nint buffer = Marshal.AllocHGlobal(capacity);
            try
            {
                if (!CFStringGetCString(value, buffer, capacity, Utf8))
                    throw new InvalidOperationException("Keychain returned a non-UTF-8 account name");
                return Marshal.PtrToStringUTF8(buffer) ?? string.Empty;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static byte[] DataBytes(nint value)
        {
            nint count = CFDataGetLength(value);
            // Managed arrays are indexed by int, so larger data cannot be copied into one.
            if (count > int.MaxValue) throw new InvalidOperationException("Keychain value is too large");
            var bytes = new byte[(int)count];
            // An empty value returns an empty array without reading the byte pointer.
            if (bytes.Length > 0) Marshal.Copy(CFDataGetBytePtr(value), bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
