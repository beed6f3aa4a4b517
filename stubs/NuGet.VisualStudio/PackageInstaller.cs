// Stand-in for NuGet's own NuGet.VisualStudio assembly (no registry serves it here): the installer
// and uninstaller NuGet exports through MEF inside Visual Studio. Only the members the extension
// calls, and what keeps their place: the extension embeds these interop types, and an embedded
// interface is the real one by its GUID and the order of its methods.
using System;
using System.Runtime.InteropServices;
using EnvDTE;

[assembly: ImportedFromTypeLib("NuGet.VisualStudio")]
[assembly: Guid("228F7591-2777-47D7-B81D-FEADFC71CEB5")]

namespace NuGet.VisualStudio
{
    [ComImport]
    [Guid("4F3B122B-A53B-432C-8D85-0FAFB8BE4FF4")]
    public interface IVsPackageInstaller
    {
        /// <summary>The real interface's first method: declared so the one the extension calls keeps the second place.</summary>
        [Obsolete]
        void InstallPackage(string source, Project project, string packageId, Version version, bool ignoreDependencies);

        void InstallPackage(string source, Project project, string packageId, string version, bool ignoreDependencies);
    }

    [ComImport]
    [Guid("4F3B122B-A53B-432C-8D85-0FAFB8BE4FF4")]
    public interface IVsPackageInstaller2 : IVsPackageInstaller
    {
        void InstallLatestPackage(string source, Project project, string packageId, bool includePrerelease, bool ignoreDependencies);
    }

    [ComImport]
    [Guid("AF63941E-6BA8-4FEC-9827-8E4D1113F231")]
    public interface IVsPackageUninstaller
    {
        void UninstallPackage(Project project, string packageId, bool removeDependencies);
    }
}
