/*
 * Installs or removes one NuGet package in one project and reports the outcome as read back from
 * the project afterwards. Both tools share RunAsync. It parses and checks the arguments, resolves
 * the project through ProjectTools, and reads its packages before acting. It then calls NuGet's
 * Visual Studio installer or uninstaller on the main thread and reads the packages again. The
 * verdict comes from comparing that second read with the request, so a call NuGet accepted without
 * changing the project still reports failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Threading;
using NuGet.VisualStudio;
using NuGet.VisualStudio.Contracts;
using VsClaudeMcp.Contracts;
using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.IAsyncServiceProvider;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// nuget_install and nuget_remove through NuGet's own Visual Studio installer (the code behind
    /// Manage NuGet Packages), so packages.config and old-style projects work too. What changed is
    /// read back from NuGet afterwards, not taken from the request.
    /// </summary>
    internal sealed class PackageTools
    {
        private readonly ProjectTools _projects;
        private readonly JoinableTaskFactory _jtf;
        private readonly IAsyncServiceProvider _services;

        // Nothing is asked of Visual Studio here: the package starts this outside any try.
        public PackageTools(ProjectTools projects, JoinableTaskFactory jtf, IAsyncServiceProvider services)
        {
            _projects = projects;
            _jtf = jtf;
            _services = services;
        }

        public Task<string> InstallAsync(string argumentsJson, CancellationToken ct) => RunAsync(argumentsJson, install: true, ct);

        public Task<string> RemoveAsync(string argumentsJson, CancellationToken ct) => RunAsync(argumentsJson, install: false, ct);

        private async Task<string> RunAsync(string argumentsJson, bool install, CancellationToken ct)
        {
            Dictionary<string, string> args;
            // Missing arguments read as an empty object, so the required-field checks below report
            // what is missing.
            try { args = JsonScanner.ReadObject(argumentsJson ?? "{}"); }
            catch (FormatException ex) { return Failure("Could not read the arguments: " + ex.Message); }
            string package = JsonScanner.Get(args, "package")?.Trim();
            string wanted = JsonScanner.Get(args, "project")?.Trim();
            string version = JsonScanner.Get(args, "version")?.Trim();
            string source = JsonScanner.Get(args, "source")?.Trim();
            // Flags are read raw and count as true only for the literal true; anything else,
            // quoted or absent, is false.
            bool prerelease = JsonScanner.GetRaw(args, "prerelease")?.Trim() == "true";
            bool removeDependencies = JsonScanner.GetRaw(args, "remove_dependencies")?.Trim() == "true";
            if (string.IsNullOrEmpty(package)) return Failure("package is required.");
            if (string.IsNullOrEmpty(wanted)) return Failure("project is required.");

            // A failed project lookup already carries its own failure answer, which is returned
            // unchanged.
            ProjectTools.ProjectLookup lookup = await _projects.FindProjectAsync(wanted, ct);
            if (lookup.FailureJson != null) return lookup.FailureJson;

            ProjectTools.PackageAnswer before = await _projects.ReadPackagesAsync(lookup.ProjectGuid, ct);
            // previous is the direct dependency before the change. It stays null both when the
            // first read failed and when the package was absent.
            NuGetInstalledPackage previous = before.IsOk ? before.Direct(package) : null;
            // Removal is refused early only when the first read succeeded and shows no such direct
            // dependency. The answer then lists the direct packages, sorted case-insensitively, to
            // choose from. If that read failed, removal goes ahead.
            if (!install && before.IsOk && previous == null)
            {
                return Failure("'" + package + "' is not a direct dependency of " + lookup.Name + ", so there is nothing to remove.",
                    before.Packages.Where(p => p.DirectDependency).Select(p => p.Id).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList());
            }

            var components = await _services.GetServiceAsync(typeof(SComponentModel)) as IComponentModel;
            // Thrown rather than returned, so the caller decides how an unavailable component
            // model is reported.
            if (components == null) throw new ToolUnsupportedException("The component model is not available, so NuGet's installer cannot be reached.");

            // Started before the main-thread switch, so durationMs includes the wait for the UI
            // thread as well as NuGet's own work.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            await _jtf.SwitchToMainThreadAsync(ct);
            try
            {
                if (install)
                {
                    var installer = components.GetService<IVsPackageInstaller2>();
                    // Without a version the latest package is installed, and prerelease applies
                    // only there; an explicit version ignores it. An empty source is passed as
                    // null.
                    if (string.IsNullOrEmpty(version))
                        installer.InstallLatestPackage(string.IsNullOrEmpty(source) ? null : source, lookup.Project, package, prerelease, false);
                    else
                        installer.InstallPackage(string.IsNullOrEmpty(source) ? null : source, lookup.Project, package, version, false);
                }
                else
                {
                    components.GetService<IVsPackageUninstaller>().UninstallPackage(lookup.Project, package, removeDependencies);
                }
            }
            catch (Exception ex)
            {
                // NuGet's own words: a version that does not exist, a source that cannot be reached, ...
                return Failure((install ? "Installing '" : "Removing '") + package + "' failed: " + ex.Message);
            }

            // Read back after NuGet returns, so the answer reflects the project's actual state.
            ProjectTools.PackageAnswer after = await _projects.ReadPackagesAsync(lookup.ProjectGuid, ct);
            NuGetInstalledPackage now = after.IsOk ? after.Direct(package) : null;
            // When the read-back fails, success is still true because NuGet raised no error, and a
            // note says the result could not be confirmed. Otherwise an install succeeds only if
            // the package is now a direct dependency, and a removal only if it is gone.
            var w = new JsonWriter().BeginObject()
                .Prop("success", after.IsOk ? (install ? now != null : now == null) : true)
                .Prop("project", lookup.Name)
                .Prop("package", package)
                .Prop("action", install ? "install" : "remove");
            if (install)
            {
                w.Prop("requestedVersion", version)
                    .Prop("installedVersion", now?.Version)
                    .Prop("previousVersion", previous?.Version);
            }
            else
            {
                // removed requires a successful read-back, so it is false whenever the outcome is
                // unknown.
                w.Prop("removedVersion", previous?.Version).Prop("removed", after.IsOk && now == null);
            }
            if (!after.IsOk)
                w.Prop("note", "NuGet ran, but what the project now has could not be read back: " + after.Error);
            else if (install && now == null)
                w.Prop("error", "NuGet reported no error, but '" + package + "' is not a direct dependency of " + lookup.Name + " afterwards.");
            else if (!install && now != null)
                w.Prop("error", "NuGet reported no error, but '" + package + "' is still a direct dependency of " + lookup.Name + ".");
            return w.Prop("durationMs", (int)clock.ElapsedMilliseconds)
                .Prop("bindingMethod", DteTools.BindingMethod)
                .EndObject().ToString();
        }

        /// <summary>
        /// Builds the shared failure shape; directPackages is written only when a list is given.
        /// </summary>
        private static string Failure(string error, List<string> directPackages = null)
        {
            var w = new JsonWriter().BeginObject().Prop("success", false).Prop("error", error);
            if (directPackages != null) DebugTools.WriteStrings(w, "directPackages", directPackages);
            return w.Prop("bindingMethod", DteTools.BindingMethod).EndObject().ToString();
        }
    }
}
