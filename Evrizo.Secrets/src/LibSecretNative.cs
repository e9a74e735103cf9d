using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Evrizo.Secrets;

public sealed class LibSecretNativeException : Exception
{
    public LibSecretNativeException(string message) : base(message) { }
}

/// <summary>
/// libsecret P/Invoke over the whole JSON name→secret map stored as one Secret Service
/// item under a fixed single-string-attribute schema.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LibSecretNative : ILibSecretNative
{
    // Layout comments below are x86-64 (Linux) byte offsets.
    public const int SchemaBlockSize = 1024; // schema.attributes is SecretSchemaAttribute[32]

    private const int SecretSchemaAttributeString = 0;
    private const string SchemaName = "com.evrizo.SecretStore";
    private const string AttrName = "store";
    private const string Label = "Evrizo secrets";
    private const string Secret = "libsecret-1.so.0";
    private const string Glib = "libglib-2.0.so.0";

    private readonly string _attrValue;   // the schema's single attribute value, constant for all items
    private readonly bool _available;
    private readonly nint _schema;
    private readonly nint _gStrHash;
    private readonly nint _gStrEqual;
    private readonly nint _gFree;         // passed as the key/value destroy function

    public LibSecretNative() : this("v1") { }

    /// <param name="attributeValue">
    /// The single string-attribute VALUE bound to every item we read or write. The field
    /// name (<see cref="AttrName"/>) is fixed by the schema and must never change for a
    /// given schema name; the VALUE is an open string that deliberately versions the
    /// store contents. The parameterless constructor always uses "v1"; tests can build
    /// with a per-run value to isolate their writes from the live store.
    /// </param>
    public LibSecretNative(string attributeValue)
    {
        _attrValue = attributeValue;
        // When the probe fails, no schema or glib exports are set up, so the other members rely on
        // callers checking Available first.
        _available = Probe();
        if (_available)
        {
            _schema = BuildSchema();
            // Only loaded after a successful probe, so both the library and its exports are known
            // to resolve here.
            var glib = NativeLibrary.Load(Glib);
            _gStrHash = NativeLibrary.GetExport(glib, "g_str_hash");
            _gStrEqual = NativeLibrary.GetExport(glib, "g_str_equal");
            _gFree = NativeLibrary.GetExport(glib, "g_free");
        }
    }

    public bool Available => _available;

    public string? Lookup()
    {
        var attrs = BuildAttrs();
        try
        {
            // A null return with no error means no item matches the schema and attribute value; it
            // comes back as null, which is not an error.
            var pass = secret_password_lookupv_sync(_schema, attrs, IntPtr.Zero, out var err);
            ThrowIfError(err, "lookup");
            if (pass == IntPtr.Zero) return null;
            // The password is copied into a managed string before it is freed with libsecret's own
            // free routine, not the CLR allocator.
            try { return Marshal.PtrToStringUTF8(pass); }
            finally { secret_password_free(pass); }
        }
        finally { g_hash_table_unref(attrs); }
    }

    public void Store(string blob) => StoreCore(IntPtr.Zero, blob);

    /// <summary>
    /// Store to an EXPLICIT collection object path instead of the default collection —
    /// lets a test drive the Secret Service write against a given collection and assert
    /// the server's actual response.
    /// </summary>
    internal void StoreAtCollectionForTest(string collectionObjectPath, string blob)
    {
        // libsecret receives the path as a UTF-8 C string, and the path is freed only after the
        // synchronous store has returned.
        var coll = Marshal.StringToCoTaskMemUTF8(collectionObjectPath);
        try { StoreCore(coll, blob); }
        finally { Marshal.FreeCoTaskMem(coll); }
    }

    private void StoreCore(IntPtr collection, string blob)
    {
        var attrs = BuildAttrs();
        try
        {
            var ok = secret_password_storev_sync(_schema, attrs, collection, Label, blob, IntPtr.Zero, out var err);
            ThrowIfError(err, AttrName);
            if (!ok) throw new LibSecretNativeException("secret_password_storev_sync returned false");
        }
        finally { g_hash_table_unref(attrs); }
    }

    public void Clear()
    {
        var attrs = BuildAttrs();
        try
        {
            // The boolean result is ignored: clearing when no item exists is not an error, and
            // only a GError fails the call.
            secret_password_clearv_sync(_schema, attrs, IntPtr.Zero, out var err);
            ThrowIfError(err, "clear");
        }
        finally { g_hash_table_unref(attrs); }
    }

    // GError is { GQuark domain (uint32 @0), gint code (@4), gchar* message (@8) } on x86-64.
    private static void ThrowIfError(IntPtr err, string op)
    {
        if (err == IntPtr.Zero) return;
        // The message pointer sits at offset 8 of GError (after the 4-byte domain and 4-byte
        // code); it is read before g_error_free releases it.
        var msgPtr = Marshal.ReadIntPtr(err, 8);
        var msg = msgPtr == IntPtr.Zero ? "unknown" : Marshal.PtrToStringUTF8(msgPtr)!;
        // The error is freed before the throw, so the native struct never leaks even though the
        // exception carries only the text.
        g_error_free(err);
        throw new LibSecretNativeException("libsecret " + op + " failed: " + msg);
    }

    // GHashTable keys/values must be g_malloc'ed and freed (g_free as destroy) because
    // g_hash_table_unref frees them; g_strdup on a CoTaskMem copy yields g_malloc'ed memory.
    private IntPtr BuildAttrs()
    {
        // Both key and value get g_free as their destroy function, so the table owns the strings
        // that GStr returns.
        var table = g_hash_table_new_full(_gStrHash, _gStrEqual, _gFree, _gFree);
        // One pair: the fixed field name and this instance's version value. Instances built with
        // different values see separate items.
        g_hash_table_insert(table, GStr(AttrName), GStr(_attrValue));
        return table;
    }

    private static IntPtr GStr(string s)
    {
        var tmp = Marshal.StringToCoTaskMemUTF8(s);
        // The CoTaskMem copy exists only to feed g_strdup; it is freed at once, and the
        // g_malloc'ed duplicate is handed to the table.
        try { return g_strdup(tmp); }
        finally { Marshal.FreeCoTaskMem(tmp); }
    }

    // SecretSchema layout (x86-64): name @0 (8), flags @8 (int + 4 pad), attributes[32] @16
    // (each: name ptr @0, SecretSchemaAttributeType @8 + 4 pad => 16 stride, whole block 1024).
    private IntPtr BuildSchema()
    {
        var mem = Marshal.AllocHGlobal(SchemaBlockSize);
        // Zero the whole block so that every unused attribute slot has a null name, which ends the
        // attribute list; only the first slot is filled.
        for (var o = 0; o < SchemaBlockSize; o += IntPtr.Size) Marshal.WriteIntPtr(mem, o, IntPtr.Zero);
        // The name and attribute strings are never freed, because the schema lives as long as this
        // object and libsecret reads them on every call.
        Marshal.WriteIntPtr(mem, 0, Marshal.StringToCoTaskMemUTF8(SchemaName));
        Marshal.WriteInt32(mem, 8, 0);
        // Slot 0 at offset 16: its name pointer sits at +0 and its type at +8, i.e. offset 24.
        Marshal.WriteIntPtr(mem, 16, Marshal.StringToCoTaskMemUTF8(AttrName));
        // Zero is the string attribute type, so the value bound in BuildAttrs is matched as text.
        Marshal.WriteInt32(mem, 24, SecretSchemaAttributeString);
        return mem;
    }

    // Loading libsecret alone is not enough (it links glib): check every P/Invoke symbol is
    // resolvable in both libraries, so a missing one on this machine is a "not available"
    // result rather than a later unresolved-import throw.
    private static bool Probe()
    {
        if (!OperatingSystem.IsLinux()) return false;
        try
        {
            // TryLoad returns false instead of throwing for a missing library; the catch covers
            // any loader exception that still escapes.
            if (!NativeLibrary.TryLoad(Secret, out var secret) || !NativeLibrary.TryLoad(Glib, out var glib)) return false;
            var secretSyms = new[] { "secret_password_lookupv_sync", "secret_password_storev_sync", "secret_password_clearv_sync", "secret_password_free" };
            var glibSyms = new[] { "g_hash_table_new_full", "g_hash_table_insert", "g_hash_table_unref", "g_strdup", "g_free", "g_error_free", "g_str_hash", "g_str_equal" };
            foreach (var s in secretSyms)
                if (!NativeLibrary.TryGetExport(secret, s, out _)) return false;
            foreach (var s in glibSyms)
                if (!NativeLibrary.TryGetExport(glib, s, out _)) return false;
            return true;
        }
        catch (DllNotFoundException) { return false; }
    }

    [DllImport("libsecret-1.so.0")]
    private static extern IntPtr secret_password_lookupv_sync(IntPtr schema, IntPtr attrs, IntPtr cancellable, out IntPtr error);

    [DllImport("libsecret-1.so.0")]
    private static extern bool secret_password_storev_sync(IntPtr schema, IntPtr attrs, IntPtr collection, string label, string password, IntPtr cancellable, out IntPtr error);

    [DllImport("libsecret-1.so.0")]
    private static extern bool secret_password_clearv_sync(IntPtr schema, IntPtr attrs, IntPtr cancellable, out IntPtr error);

    [DllImport("libsecret-1.so.0")]
    private static extern void secret_password_free(IntPtr password);

    [DllImport("libglib-2.0.so.0")]
    private static extern IntPtr g_hash_table_new_full(IntPtr hashFunc, IntPtr equalFunc, IntPtr keyDestroy, IntPtr valDestroy);

    [DllImport("libglib-2.0.so.0")]
    private static extern void g_hash_table_insert(IntPtr table, IntPtr key, IntPtr value);

    [DllImport("libglib-2.0.so.0")]
    private static extern void g_hash_table_unref(IntPtr table);

    [DllImport("libglib-2.0.so.0")]
    private static extern IntPtr g_strdup(IntPtr str);

    [DllImport("libglib-2.0.so.0")]
    private static extern void g_error_free(IntPtr error);
}
