using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;
using VisualStudio.StandIn;

namespace VsClaudeMcp.Vsix.Tests
{
    /// <summary>
    /// What the package builds inside Visual Studio, built here from the stand-ins: a workspace
    /// filled with a small C# solution on disk, the tool groups that need no shell, and the
    /// registry over them.
    /// </summary>
    internal sealed class Ide : IDisposable
    {
        public const string Shop = @"namespace Shop
{
    public interface IOrderRepository { void Save(Order order); }

    public class Order { public int Id { get; set; } }

    public class SqlOrderRepository : IOrderRepository
    {
        public void Save(Order order) { }
    }

    public class Checkout
    {
        private readonly IOrderRepository _repository;
        public Checkout(IOrderRepository repository) { _repository = repository; }
        public void Run() { _repository.Save(new Order { Id = 1 }); }
    }
}
";

        public const string Broken = @"namespace Shop
{
    public class Broken
    {
        public int Total()
        {
            int unused = 1;
            return missing;
        }
    }
}
";

        public readonly TempHome Folder = new TempHome();
        public readonly StandInWorkspace Workspace = new StandInWorkspace();
        public readonly EventJournal Journal = new EventJournal();
        public readonly JoinableTaskFactory Jtf = new JoinableTaskFactory(JoinableTaskContext.CreateNoOpContext());
        public readonly ToolRegistry Registry;
        public readonly string ShopPath, BrokenPath, ViewPath;

        public Ide(bool withViews = true)
        {
            ShopPath = Folder.Write("Shop/Shop.cs", Shop);
            BrokenPath = Folder.Write("Shop/Broken.cs", Broken);
            ViewPath = Folder.Write("Shop/Views/Home/Index.cshtml", "<h1>@Model.Id</h1>\n");
            ProjectId project = ProjectId.CreateNewId();
            Solution solution = Workspace.CurrentSolution
                .AddProject(ProjectInfo.Create(project, VersionStamp.Create(), "Shop", "Shop", LanguageNames.CSharp,
                    filePath: Path.Combine(Folder.Root, "Shop", "Shop.csproj"),
                    compilationOptions: new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
                    metadataReferences: new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) }))
                .AddDocument(DocumentId.CreateNewId(project), "Shop.cs", SourceText.From(Shop), filePath: ShopPath)
                .AddDocument(DocumentId.CreateNewId(project), "Broken.cs", SourceText.From(Broken), filePath: BrokenPath)
                .AddAdditionalDocument(DocumentId.CreateNewId(project), "Index.cshtml", SourceText.From("<h1>@Model.Id</h1>\n"), filePath: ViewPath);
            Workspace.Open(solution);

            var dte = new StandInDte();
            var roslyn = new RoslynTools(Workspace, Jtf, dte, new StandInComponentModel());
            var views = withViews ? new ViewTools(Workspace, new StandInServices(), null, Jtf, dte) : null;
            roslyn.Views = views;
            Registry = new ToolRegistry(new DteTools(dte), roslyn, null, new EventTools(Journal, Jtf, dte), null, null, null, null, null,
                null, null, null, views, null, new ProfileTools(dte, Jtf, null), null);
        }

        /// <summary>Calls a tool as the bridge and the panel do, and reads its JSON answer.</summary>
        public JObject Call(string tool, object arguments)
        {
            Assert.True(Registry.TryGet(tool, out ToolHandler handler), tool + " is not registered");
            Assert.False(handler.RequiresUiThread);
            string json = arguments is string s ? s : JObject.FromObject(arguments).ToString(Newtonsoft.Json.Formatting.None);
            return JObject.Parse(Task.Run(() => handler.InvokeAsync(json, CancellationToken.None)).GetAwaiter().GetResult());
        }

        public void Dispose()
        {
            Workspace.Dispose();
            Folder.Dispose();
        }
    }
}
