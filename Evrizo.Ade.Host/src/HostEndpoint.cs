/*
 * Chooses and sets up the address the host listens on. On Windows this is a named pipe using the
 * configured address or a fresh evrizo-ade name with a hyphen-free GUID. Elsewhere it is a Unix
 * domain socket supplied by UnixHostSocket. Callers construct it, call Prepare, then Configure the
 * web host builder, and finally Dispose it to remove the Unix socket's temporary directory.
 */
using Evrizo.Infrastructure.Local;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Transport.NamedPipes;
using System;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Evrizo.Ade.Host;

internal sealed class HostEndpoint : IDisposable
{
    private readonly UnixHostSocket? _unix;
    public string Address { get; }

    public HostEndpoint(AdePaths paths, string previous)
    {
        if (OperatingSystem.IsWindows()) Address = paths.Address ?? $"evrizo-ade-{Guid.NewGuid():N}";
        else Address = (_unix = new UnixHostSocket(paths, previous)).Address;
    }

    public void Prepare() => _unix?.Prepare();

    public void Configure(IWebHostBuilder builder)
    {
        if (OperatingSystem.IsWindows()) ConfigureWindows(builder);
        else builder.ConfigureKestrel(
            options => options.ListenUnixSocket(Address));
    }

    [SupportedOSPlatform("windows")]
    private void ConfigureWindows(IWebHostBuilder builder)
    {
        // The pipe's ACL makes the current user the owner, denies all access to network logons and
        // grants the current user full control.
        var security = new System.IO.Pipes.PipeSecurity();
        using var user = WindowsIdentity.GetCurrent();
        // WindowsIdentity.User is a SID and therefore an IdentityReference.
        security.SetOwner(user.User!);
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(
            user.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        builder.UseNamedPipes(options =>
        {
            // Access control comes from the explicit PipeSecurity below rather than from the
            // CurrentUserOnly option.
            options.CurrentUserOnly = false;
            options.PipeSecurity = security;
        });
        builder.ConfigureKestrel(options => options.ListenNamedPipe(Address));
    }

    public void Dispose()
    {
        if (!OperatingSystem.IsWindows()) _unix?.RemoveTemporaryDirectory();
    }
}
