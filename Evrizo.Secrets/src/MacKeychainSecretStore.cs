/*
 * Stores named secrets as macOS Keychain generic-password items under one service string fixed at
 * construction; the name becomes the item's account and the UTF-8 bytes of the secret become its
 * data. Each public operation builds a CoreFoundation query dictionary through Query, calls one or
 * two Security framework item functions through Native, and maps the returned status. The
 * not-found status becomes null, false or an empty list, and any other non-success status becomes
 * a SecretStoreException. Query and CfOwned release the CoreFoundation objects they own when
 * disposed. The async methods run the synchronous ones on the thread pool, so all work still
 * passes through the one static lock.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Evrizo.Secrets;

// macOS generic-password item (kSecClassGenericPassword), located by
// (service, account); the secret is the item's data.
[SupportedOSPlatform("macos")]
public sealed class MacKeychainSecretStore : IPlatformSecretStore
{
    /// <summary>
    /// Service used by the parameterless constructor, so every item such a store reads or writes
    /// carries this service.
    /// </summary>
    private const string DefaultService = "com.evrizo.credentials";
    private const int ErrSecSuccess = 0;
    /// <summary>
    /// Treated as absence rather than failure by Resolve, Store, Delete and List.
    /// </summary>
    private const int ErrSecItemNotFound = -25300;

    // The read/modify/write sequences (Store's update-then-add) are not single
    // Keychain calls, so every operation runs under one lock. Thrown
    // exceptions never carry the secret value or the Keychain payload bytes,
    // only the failed OSStatus.
    private static readonly Lock Gate = new();

    /// <summary>
    /// Every query built here includes this service, so names stored under one service are not seen
    /// by a store using another.
    /// </summary>
    private readonly string _service;

    public MacKeychainSecretStore()
        : this(DefaultService)
    {
    }

    internal MacKeychainSecretStore(string service)
    {
        // The service is kept as given; it is only converted to a CoreFoundation string when a
        // query is built, and Native.String throws ArgumentException there if no string is
        // returned.
        _service = service;
    }

    /// <summary>
    /// Returns null when no item matches; otherwise it copies the matching item's data and decodes
    /// it as UTF-8, so invalid byte sequences come back as replacement characters rather than an
    /// error.
    /// </summary>
    public string? Resolve(string name)
    {
        ValidateName(name);
        lock (Gate)
        {
            using var query = Query.ForAccount(_service, name);
            // Limiting the match to one and asking for data makes the result a single CFData
            // object, which is what DataBytes expects.
            query.Set(Native.MatchLimit, Native.MatchLimitOne);
            query.Set(Native.ReturnData, Native.True);
            int status = Native.SecItemCopyMatching(query.Dictionary, out nint result);
            if (status == ErrSecItemNotFound)
            {
                return null;
            }
            ThrowIfError(status, "read");
            // The caller of SecItemCopyMatching owns the result; CfOwned releases it after the
            // bytes are copied into managed memory, and also when the copy throws.
            using var owned = new CfOwned(result);
            return Encoding.UTF8.GetString(Native.DataBytes(result));
        }
    }

    /// <summary>
    /// Tries to update an existing item first and adds one only when the update reports not found,
    /// so storing an existing name replaces its data instead of creating a duplicate. Both steps
    /// run under Gate, so another Store in this process cannot add the item in between.
    /// </summary>
    public void Store(string name, string secret)
    {
        ValidateName(name);
        ArgumentNullException.ThrowIfNull(secret);
        lock (Gate)
        {
            using var query = Query.ForAccount(_service, name);
            using var update = new Query();
            // The update dictionary holds only the new data, leaving the item's other attributes
            // as they are.
            update.SetData(Native.ValueData, Encoding.UTF8.GetBytes(secret));
            int status = Native.SecItemUpdate(query.Dictionary, update.Dictionary);
            if (status == ErrSecItemNotFound)
            {
                // No item yet: add a new one.
                using var add = Query.ForAccount(_service, name);
                // The add dictionary carries class, service, account and data together, because
                // SecItemAdd creates the item from these attributes alone.
                add.SetData(Native.ValueData, Encoding.UTF8.GetBytes(secret));
                // Passing 0 asks for no returned object, so there is nothing to release
                // afterwards.
                status = Native.SecItemAdd(add.Dictionary, 0);
            }
            // Checks the update status or, when the update found nothing, the add status.
            ThrowIfError(status, "write");
        }
    }

    /// <summary>
    /// Returns false when no item under this service has the name, and true once the Keychain
    /// reports a deletion.
    /// </summary>
    public bool Delete(string name)
    {
        ValidateName(name);
        lock (Gate)
        {
            using var query = Query.ForAccount(_service, name);
            int status = Native.SecItemDelete(query.Dictionary);
            if (status == ErrSecItemNotFound)
            {
                return false;
            }
            ThrowIfError(status, "delete");
            return true;
        }
    }

    /// <summary>
    /// Returns the account names of the generic-password items under this service, sorted ordinally
    /// so the order does not depend on the Keychain. A service with no items yields an empty list,
    /// not an error.
    /// </summary>
    public IReadOnlyList<string> List()
    {
        lock (Gate)
        {
            using var query = Query.ForService(_service);
            // Asking for all matches with attributes makes the result a CFArray of attribute
            // dictionaries, one per item, and no secret data is read.
            query.Set(Native.MatchLimit, Native.MatchLimitAll);
            query.Set(Native.ReturnAttributes, Native.True);
            int status = Native.SecItemCopyMatching(query.Dictionary, out nint result);
            if (status == ErrSecItemNotFound)
            {
                return Array.Empty<string>();
            }
            ThrowIfError(status, "list");

            using var owned = new CfOwned(result);
            // For example, three matching items give a count of 3 and indexes 0 through 2.
            nint count = Native.CFArrayGetCount(result);
            var names = new List<string>((int)count);
            for (nint index = 0; index < count; index++)
            {
                // Values obtained through the Get functions are not owned here and are not
                // released; only the array itself is released through owned.
                nint item = Native.CFArrayGetValueAtIndex(result, index);
                nint account = Native.CFDictionaryGetValue(item, Native.AttrAccount);
                // Items without an account attribute are skipped, so the list can be shorter than
                // count.
                if (account != 0)
                {
                    names.Add(Native.StringValue(account));
                }
            }
            names.Sort(StringComparer.Ordinal);
            return names;
        }
    }

    /// <summary>
    /// Task.Run observes the token only before the work starts; once a Keychain call has begun, it
    /// runs to completion.
    /// </summary>
    public Task<string?> ResolveAsync(string name, CancellationToken ct) =>
        Task.Run(() => Resolve(name), ct);

    public Task StoreAsync(string name, string secret, CancellationToken ct) =>
        Task.Run(() => Store(name, secret), ct);

    public Task<bool> DeleteAsync(string name, CancellationToken ct) =>
        Task.Run(() => Delete(name), ct);

    public async Task<IReadOnlyList<string>> ListAsync(CancellationToken ct) =>
        await Task.Run(List, ct).ConfigureAwait(false);

    private static void ValidateName(string name)
    {
        // Null, empty and whitespace-only names are rejected before the lock is taken, so no query
        // is built for them.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("secret name must be non-empty", nameof(name));
        }
    }

    private void ThrowIfError(int status, string operation)
    {
        // The message contains only the service, the operation word and the numeric status.
        if (status == ErrSecSuccess)
        {
            return;
        }
        throw new SecretStoreException(
            _service,
            $"could not {operation} macOS Keychain item (OSStatus {status})");
    }

    /// <summary>
    /// Owns a mutable CoreFoundation dictionary and every string or data object it created for
    /// values. Dispose releases all of them, while keys and constant values taken from Native are
    /// never released.
    /// </summary>
    private sealed class Query : IDisposable
    {
        private readonly List<nint> _values = new();

        public Query()
        {
            // Zero allocator, capacity and callback arguments give a dictionary that neither
            // retains nor releases its entries, so Query keeps the values it created alive in
            // _values until Dispose.
            Dictionary = Native.CFDictionaryCreateMutable(0, 0, 0, 0);
            if (Dictionary == 0)
            {
                throw new OutOfMemoryException();
            }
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
            // An account query builds on the service query, so it matches on class, service and
            // account together.
            var query = ForService(service);
            query.SetString(Native.AttrAccount, account);
            return query;
        }

        public void Set(nint key, nint value) =>
            Native.CFDictionarySetValue(Dictionary, key, value);

        public void SetString(nint key, string value)
        {
            nint cfValue = Native.String(value);
            // Tracking the created string lets Dispose release it, and keeps it valid for every
            // call that reads the dictionary.
            _values.Add(cfValue);
            Set(key, cfValue);
        }

        public void SetData(nint key, byte[] value)
        {
            // CFDataCreate copies the managed bytes, so the array does not need to stay pinned
            // after this call.
            nint cfValue = Native.CFDataCreate(0, value, value.Length);
            if (cfValue == 0)
            {
                throw new OutOfMemoryException();
            }
            _values.Add(cfValue);
            Set(key, cfValue);
        }

        public void Dispose()
        {
            Native.CFRelease(Dictionary);
            foreach (nint value in _values)
            {
                Native.CFRelease(value);
            }
        }
    }

    /// <summary>
    /// Releases one object returned by the Security framework when disposed; a zero handle is left
    /// untouched.
    /// </summary>
    private sealed class CfOwned : IDisposable
    {
        private nint _value;

        public CfOwned(nint value)
        {
            _value = value;
        }

        public void Dispose()
        {
            if (_value != 0)
            {
                Native.CFRelease(_value);
            }
        }
    }

    private static class Native
    {
        private const string Security =
            "/System/Library/Frameworks/Security.framework/Security";
        private const string CoreFoundation =
            "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        private const uint Utf8 = 0x08000100; // kCFStringEncodingUTF8

        [DllImport(Security)]
        public static extern int SecItemCopyMatching(nint query, out nint result);

        [DllImport(Security)]
        public static extern int SecItemAdd(nint attributes, nint result);

        [DllImport(Security)]
        public static extern int SecItemUpdate(nint query, nint attributesToUpdate);

        [DllImport(Security)]
        public static extern int SecItemDelete(nint query);

        [DllImport(CoreFoundation)]
        public static extern nint CFDictionaryCreateMutable(
            nint allocator,
            nint capacity,
            nint keyCallBacks,
            nint valueCallBacks);

        [DllImport(CoreFoundation)]
        public static extern void CFDictionarySetValue(nint dictionary, nint key, nint value);

        [DllImport(CoreFoundation)]
        public static extern nint CFDictionaryGetValue(nint dictionary, nint key);

        [DllImport(CoreFoundation)]
        public static extern nint CFArrayGetCount(nint array);

        [DllImport(CoreFoundation)]
        public static extern nint CFArrayGetValueAtIndex(nint array, nint index);

        [DllImport(CoreFoundation)]
        public static extern nint CFStringCreateWithCString(nint allocator, string value, uint encoding);

        [DllImport(CoreFoundation)]
        public static extern nint CFStringGetLength(nint value);

        [DllImport(CoreFoundation)]
        public static extern nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);

        [DllImport(CoreFoundation)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CFStringGetCString(nint value, nint buffer, nint bufferSize, uint encoding);

        [DllImport(CoreFoundation)]
        public static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

        [DllImport(CoreFoundation)]
        public static extern nint CFDataGetLength(nint value);

        [DllImport(CoreFoundation)]
        public static extern nint CFDataGetBytePtr(nint value);

        [DllImport(CoreFoundation)]
        public static extern void CFRelease(nint value);

        /// <summary>
        /// These handles are used only to read exported constants; the DllImport functions are
        /// resolved separately.
        /// </summary>
        private static readonly nint SecurityHandle = NativeLibrary.Load(Security);
        private static readonly nint CoreFoundationHandle = NativeLibrary.Load(CoreFoundation);

        // The kSec*/kCF* exports are pointers to constant objects; they are
        // read once from the framework libraries.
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
        /// <summary>
        /// kCFBooleanTrue is exported by CoreFoundation, not Security, so it is read through the
        /// other handle.
        /// </summary>
        public static readonly nint True = Constant(CoreFoundationHandle, "kCFBooleanTrue");

        private static nint Constant(nint library, string name) =>
            Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));

        public static nint String(string value)
        {
            nint result = CFStringCreateWithCString(0, value, Utf8);
            if (result == 0)
            {
                throw new ArgumentException("value is not valid UTF-8");
            }
            return result;
        }

        public static string StringValue(nint value)
        {
            // Adding one to the encoding's worst-case size leaves room for the terminating zero; a
            // string of length 5 gets one byte more than the UTF-8 maximum for 5 units.
            nint bufferSize = CFStringGetMaximumSizeForEncoding(CFStringGetLength(value), Utf8) + 1;
            nint buffer = Marshal.AllocHGlobal(bufferSize);
            try
            {
                if (!CFStringGetCString(value, buffer, bufferSize, Utf8))
                {
                    throw new InvalidOperationException("Keychain returned a non-UTF-8 account name");
                }
                // Reads up to the terminating zero that CFStringGetCString wrote into the buffer.
                return Marshal.PtrToStringUTF8(buffer) ?? string.Empty;
            }
            finally
            {
                // The buffer is freed even when conversion fails and the exception propagates.
                Marshal.FreeHGlobal(buffer);
            }
        }

        public static byte[] DataBytes(nint value)
        {
            nint length = CFDataGetLength(value);
            // Managed array lengths are ints, so a CFData longer than int.MaxValue bytes is
            // refused before any allocation.
            if (length > int.MaxValue)
            {
                throw new InvalidOperationException("Keychain value is too large");
            }
            var bytes = new byte[(int)length];
            // Empty data returns an empty array without reading the byte pointer, so a stored
            // empty secret resolves to an empty string.
            if (bytes.Length > 0)
            {
                Marshal.Copy(CFDataGetBytePtr(value), bytes, 0, bytes.Length);
            }
            return bytes;
        }
    }
}
