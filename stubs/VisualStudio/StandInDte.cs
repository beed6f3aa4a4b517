// Stand-in for Visual Studio's automation object (DTE2), for the extension's tests. The tool
// groups take one; the jobs the tests run reach none of its members, so every member throws.
using System;

namespace VisualStudio.StandIn
{
    /// <summary>
    /// In Visual Studio the DTE2 an extension receives answers from the running IDE, for example
    /// its open solution, documents and debugger. Here each explicitly implemented member throws
    /// NotImplementedException, so a test reaches nothing through this object and can only pass it
    /// to a tool group's constructor.
    /// </summary>
    public sealed class StandInDte : EnvDTE80.DTE2
    {
        string global::EnvDTE80.DTE2.Name { get => throw new NotImplementedException(); }
        string global::EnvDTE80.DTE2.FileName { get => throw new NotImplementedException(); }
        string global::EnvDTE80.DTE2.Version { get => throw new NotImplementedException(); }
        object global::EnvDTE80.DTE2.CommandBars { get => throw new NotImplementedException(); }
        global::EnvDTE.Windows global::EnvDTE80.DTE2.Windows { get => throw new NotImplementedException(); }
        global::EnvDTE.Events global::EnvDTE80.DTE2.Events { get => throw new NotImplementedException(); }
        global::EnvDTE.AddIns global::EnvDTE80.DTE2.AddIns { get => throw new NotImplementedException(); }
        global::EnvDTE.Window global::EnvDTE80.DTE2.MainWindow { get => throw new NotImplementedException(); }
        global::EnvDTE.Window global::EnvDTE80.DTE2.ActiveWindow { get => throw new NotImplementedException(); }
        global::EnvDTE.vsDisplay global::EnvDTE80.DTE2.DisplayMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        global::EnvDTE.Solution global::EnvDTE80.DTE2.Solution { get => throw new NotImplementedException(); }
        global::EnvDTE.Commands global::EnvDTE80.DTE2.Commands { get => throw new NotImplementedException(); }
        global::EnvDTE.Properties global::EnvDTE80.DTE2.get_Properties(string Category, string Page) => throw new NotImplementedException();
        global::EnvDTE.SelectedItems global::EnvDTE80.DTE2.SelectedItems { get => throw new NotImplementedException(); }
        string global::EnvDTE80.DTE2.CommandLineArguments { get => throw new NotImplementedException(); }
        bool global::EnvDTE80.DTE2.get_IsOpenFile(string ViewKind, string FileName) => throw new NotImplementedException();
        global::EnvDTE.DTE global::EnvDTE80.DTE2.DTE { get => throw new NotImplementedException(); }
        int global::EnvDTE80.DTE2.LocaleID { get => throw new NotImplementedException(); }
        global::EnvDTE.WindowConfigurations global::EnvDTE80.DTE2.WindowConfigurations { get => throw new NotImplementedException(); }
        global::EnvDTE.Documents global::EnvDTE80.DTE2.Documents { get => throw new NotImplementedException(); }
        global::EnvDTE.Document global::EnvDTE80.DTE2.ActiveDocument { get => throw new NotImplementedException(); }
        global::EnvDTE.Globals global::EnvDTE80.DTE2.Globals { get => throw new NotImplementedException(); }
        global::EnvDTE.StatusBar global::EnvDTE80.DTE2.StatusBar { get => throw new NotImplementedException(); }
        string global::EnvDTE80.DTE2.FullName { get => throw new NotImplementedException(); }
        bool global::EnvDTE80.DTE2.UserControl { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        global::EnvDTE.ObjectExtenders global::EnvDTE80.DTE2.ObjectExtenders { get => throw new NotImplementedException(); }
        global::EnvDTE.Find global::EnvDTE80.DTE2.Find { get => throw new NotImplementedException(); }
        global::EnvDTE.vsIDEMode global::EnvDTE80.DTE2.Mode { get => throw new NotImplementedException(); }
        global::EnvDTE.ItemOperations global::EnvDTE80.DTE2.ItemOperations { get => throw new NotImplementedException(); }
        global::EnvDTE.UndoContext global::EnvDTE80.DTE2.UndoContext { get => throw new NotImplementedException(); }
        global::EnvDTE.Macros global::EnvDTE80.DTE2.Macros { get => throw new NotImplementedException(); }
        object global::EnvDTE80.DTE2.ActiveSolutionProjects { get => throw new NotImplementedException(); }
        global::EnvDTE.DTE global::EnvDTE80.DTE2.MacrosIDE { get => throw new NotImplementedException(); }
        string global::EnvDTE80.DTE2.RegistryRoot { get => throw new NotImplementedException(); }
        global::EnvDTE.DTE global::EnvDTE80.DTE2.Application { get => throw new NotImplementedException(); }
        global::EnvDTE.ContextAttributes global::EnvDTE80.DTE2.ContextAttributes { get => throw new NotImplementedException(); }
        global::EnvDTE.SourceControl global::EnvDTE80.DTE2.SourceControl { get => throw new NotImplementedException(); }
        bool global::EnvDTE80.DTE2.SuppressUI { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        global::EnvDTE.Debugger global::EnvDTE80.DTE2.Debugger { get => throw new NotImplementedException(); }
        string global::EnvDTE80.DTE2.Edition { get => throw new NotImplementedException(); }
        global::EnvDTE80.ToolWindows global::EnvDTE80.DTE2.ToolWindows { get => throw new NotImplementedException(); }
        /// <summary>
        /// In Visual Studio, Quit closes the IDE and ExecuteCommand runs a named IDE command. Here
        /// both throw, so no test can observe either effect.
        /// </summary>
        void global::EnvDTE80.DTE2.Quit() => throw new NotImplementedException();
        object global::EnvDTE80.DTE2.GetObject(string Name) => throw new NotImplementedException();
        global::EnvDTE.Window global::EnvDTE80.DTE2.OpenFile(string ViewKind, string FileName) => throw new NotImplementedException();
        void global::EnvDTE80.DTE2.ExecuteCommand(string CommandName, string CommandArgs) => throw new NotImplementedException();
        global::EnvDTE.wizardResult global::EnvDTE80.DTE2.LaunchWizard(string VSZFile, ref object[] ContextParams) => throw new NotImplementedException();
        string global::EnvDTE80.DTE2.SatelliteDllPath(string Path, string Name) => throw new NotImplementedException();
        global::System.UInt32 global::EnvDTE80.DTE2.GetThemeColor(global::EnvDTE80.vsThemeColors Element) => throw new NotImplementedException();


        /// <summary>
        /// These members repeat the DTE2 block for the EnvDTE.DTE interface, and they throw in the
        /// same way. The object therefore fails alike whichever of the two interface types a caller
        /// holds.
        /// </summary>
        string global::EnvDTE.DTE.Name { get => throw new NotImplementedException(); }
        string global::EnvDTE.DTE.FileName { get => throw new NotImplementedException(); }
        string global::EnvDTE.DTE.Version { get => throw new NotImplementedException(); }
        object global::EnvDTE.DTE.CommandBars { get => throw new NotImplementedException(); }
        global::EnvDTE.Windows global::EnvDTE.DTE.Windows { get => throw new NotImplementedException(); }
        global::EnvDTE.Events global::EnvDTE.DTE.Events { get => throw new NotImplementedException(); }
        global::EnvDTE.AddIns global::EnvDTE.DTE.AddIns { get => throw new NotImplementedException(); }
        global::EnvDTE.Window global::EnvDTE.DTE.MainWindow { get => throw new NotImplementedException(); }
        global::EnvDTE.Window global::EnvDTE.DTE.ActiveWindow { get => throw new NotImplementedException(); }
        global::EnvDTE.vsDisplay global::EnvDTE.DTE.DisplayMode { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        global::EnvDTE.Solution global::EnvDTE.DTE.Solution { get => throw new NotImplementedException(); }
        global::EnvDTE.Commands global::EnvDTE.DTE.Commands { get => throw new NotImplementedException(); }
        global::EnvDTE.Properties global::EnvDTE.DTE.get_Properties(string Category, string Page) => throw new NotImplementedException();
        global::EnvDTE.SelectedItems global::EnvDTE.DTE.SelectedItems { get => throw new NotImplementedException(); }
        string global::EnvDTE.DTE.CommandLineArguments { get => throw new NotImplementedException(); }
        bool global::EnvDTE.DTE.get_IsOpenFile(string ViewKind, string FileName) => throw new NotImplementedException();
        global::EnvDTE.DTE global::EnvDTE.DTE.DTE { get => throw new NotImplementedException(); }
        int global::EnvDTE.DTE.LocaleID { get => throw new NotImplementedException(); }
        global::EnvDTE.WindowConfigurations global::EnvDTE.DTE.WindowConfigurations { get => throw new NotImplementedException(); }
        global::EnvDTE.Documents global::EnvDTE.DTE.Documents { get => throw new NotImplementedException(); }
        global::EnvDTE.Document global::EnvDTE.DTE.ActiveDocument { get => throw new NotImplementedException(); }
        global::EnvDTE.Globals global::EnvDTE.DTE.Globals { get => throw new NotImplementedException(); }
        global::EnvDTE.StatusBar global::EnvDTE.DTE.StatusBar { get => throw new NotImplementedException(); }
        string global::EnvDTE.DTE.FullName { get => throw new NotImplementedException(); }
        bool global::EnvDTE.DTE.UserControl { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        global::EnvDTE.ObjectExtenders global::EnvDTE.DTE.ObjectExtenders { get => throw new NotImplementedException(); }
        global::EnvDTE.Find global::EnvDTE.DTE.Find { get => throw new NotImplementedException(); }
        global::EnvDTE.vsIDEMode global::EnvDTE.DTE.Mode { get => throw new NotImplementedException(); }
        global::EnvDTE.ItemOperations global::EnvDTE.DTE.ItemOperations { get => throw new NotImplementedException(); }
        global::EnvDTE.UndoContext global::EnvDTE.DTE.UndoContext { get => throw new NotImplementedException(); }
        global::EnvDTE.Macros global::EnvDTE.DTE.Macros { get => throw new NotImplementedException(); }
        object global::EnvDTE.DTE.ActiveSolutionProjects { get => throw new NotImplementedException(); }
        global::EnvDTE.DTE global::EnvDTE.DTE.MacrosIDE { get => throw new NotImplementedException(); }
        string global::EnvDTE.DTE.RegistryRoot { get => throw new NotImplementedException(); }
        global::EnvDTE.DTE global::EnvDTE.DTE.Application { get => throw new NotImplementedException(); }
        global::EnvDTE.ContextAttributes global::EnvDTE.DTE.ContextAttributes { get => throw new NotImplementedException(); }
        global::EnvDTE.SourceControl global::EnvDTE.DTE.SourceControl { get => throw new NotImplementedException(); }
        bool global::EnvDTE.DTE.SuppressUI { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        global::EnvDTE.Debugger global::EnvDTE.DTE.Debugger { get => throw new NotImplementedException(); }
        string global::EnvDTE.DTE.Edition { get => throw new NotImplementedException(); }
        void global::EnvDTE.DTE.Quit() => throw new NotImplementedException();
        object global::EnvDTE.DTE.GetObject(string Name) => throw new NotImplementedException();
        global::EnvDTE.Window global::EnvDTE.DTE.OpenFile(string ViewKind, string FileName) => throw new NotImplementedException();
        void global::EnvDTE.DTE.ExecuteCommand(string CommandName, string CommandArgs) => throw new NotImplementedException();
        global::EnvDTE.wizardResult global::EnvDTE.DTE.LaunchWizard(string VSZFile, ref object[] ContextParams) => throw new NotImplementedException();
        string global::EnvDTE.DTE.SatelliteDllPath(string Path, string Name) => throw new NotImplementedException();
    }
}
