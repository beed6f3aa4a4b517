// Stand-in for NuGet's own NuGet.VisualStudio.Contracts assembly (no registry serves it here): the
// brokered project service the extension asks which packages a project has. Inside Visual Studio,
// NuGet registers the real service under this moniker and the real assembly binds.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceHub.Framework;

namespace NuGet.VisualStudio.Contracts
{
    public interface INuGetProjectService
    {
        Task<InstalledPackagesResult> GetInstalledPackagesAsync(Guid projectId, CancellationToken cancellationToken);
    }

    public enum InstalledPackageResultStatus
    {
        Unknown,
        Successful,
        ProjectNotReady,
        ProjectInvalid,
    }

    public sealed class InstalledPackagesResult
    {
        public InstalledPackageResultStatus Status { get; }
        public IReadOnlyCollection<NuGetInstalledPackage> Packages { get; }
    }

    public sealed class NuGetInstalledPackage
    {
        public string Id { get; }
        public string RequestedRange { get; }
        public string Version { get; }
        public string InstallPath { get; }
        public bool DirectDependency { get; }
    }

    public static class NuGetServices
    {
        public static ServiceRpcDescriptor NuGetProjectServiceV1 { get; } = new ServiceJsonRpcDescriptor(
            new ServiceMoniker("Microsoft.VisualStudio.NuGet.ProjectService", new Version(1, 0, 0)),
            ServiceJsonRpcDescriptor.Formatters.UTF8,
            ServiceJsonRpcDescriptor.MessageDelimiters.HttpLikeHeaders);
    }
}
