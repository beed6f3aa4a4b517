// Stand-in for NuGet's own NuGet.VisualStudio assembly (no registry serves it here): the installer
// and uninstaller NuGet exports through MEF inside Visual Studio, where the real assembly binds.
// Only the members the extension calls.
using EnvDTE;

namespace NuGet.VisualStudio
{
    public interface IVsPackageInstaller
    {
        void InstallPackage(string source, Project project, string packageId, string version, bool ignoreDependencies);
    }

    public interface IVsPackageInstaller2 : IVsPackageInstaller
    {
        void InstallLatestPackage(string source, Project project, string packageId, bool includePrerelease, bool ignoreDependencies);
    }

    public interface IVsPackageUninstaller
    {
        void UninstallPackage(Project project, string packageId, bool removeDependencies);
    }
}
