// Stand-in for Visual Studio's MEF component model (IComponentModel), for the extension's tests.
// GetExtensions hands on what Visual Studio's catalog would: the code fix and refactoring
// providers exported by the served Roslyn packages. Every other member throws.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis.CodeFixes;
using Microsoft.CodeAnalysis.CodeRefactorings;
using Microsoft.VisualStudio.ComponentModelHost;

namespace VisualStudio.StandIn
{
    public sealed class StandInComponentModel : IComponentModel
    {
        // The assemblies whose exports Visual Studio's catalog holds for C#.
        private static readonly string[] ProviderAssemblies =
        {
            "Microsoft.CodeAnalysis.Features",
            "Microsoft.CodeAnalysis.CSharp.Features",
        };

        public IEnumerable<T> GetExtensions<T>() where T : class
        {
            Type exportAttribute = typeof(T) == typeof(CodeFixProvider) ? typeof(ExportCodeFixProviderAttribute)
                : typeof(T) == typeof(CodeRefactoringProvider) ? typeof(ExportCodeRefactoringProviderAttribute)
                : throw new NotImplementedException("The stand-in component model exports only code fix and refactoring providers.");
            var found = new List<T>();
            foreach (string name in ProviderAssemblies)
            {
                foreach (Type type in Assembly.Load(name).GetTypes())
                {
                    if (type.IsAbstract || !typeof(T).IsAssignableFrom(type) || type.GetCustomAttributes(exportAttribute, false).Length == 0) continue;
                    // MEF parts with imports of their own are left out: nothing here would satisfy them.
                    ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (ctor == null) continue;
                    try { found.Add((T)ctor.Invoke(null)); }
                    catch (TargetInvocationException) { }
                }
            }
            return found;
        }

        public T GetService<T>() where T : class => throw new NotImplementedException();
        public ComposablePartCatalog GetCatalog(string catalogName) => throw new NotImplementedException();
        public ComposablePartCatalog DefaultCatalog => throw new NotImplementedException();
        public ExportProvider DefaultExportProvider => throw new NotImplementedException();
        public System.ComponentModel.Composition.ICompositionService DefaultCompositionService => throw new NotImplementedException();
    }
}
