/*
 * Answers three symbol queries against the live Roslyn workspace: a name search over source
 * declarations, a detailed description of one resolved symbol, and a list of symbols related to
 * it. Each public method reads its JSON arguments with JsonScanner and works on one snapshot of
 * the current solution. It writes its answer with JsonWriter as an object carrying success,
 * source, timing and bindingMethod fields. Bad arguments and failed lookups come back as Failure
 * or SymbolFailure strings, while cancellation throws. The description and relation tools both
 * pick their target through ResolveSymbolAsync, and the search and relation tools sort rows before
 * cutting them to the limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.VisualStudio.LanguageServices;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    internal sealed partial class RoslynTools
    {
        /// <summary>
        /// Searches source declarations whose names match query, optionally narrowed to one project
        /// and one kind, and returns the rows deduplicated, sorted and possibly truncated. Every
        /// name comparison ignores case, and the match mode defaults to contains.
        /// </summary>
        public async Task<string> FindSymbolAsync(string argumentsJson, CancellationToken ct)
        {
            var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            var query = JsonScanner.Get(args, "query");
            // The mode is lowercased before it is checked, so "Exact" or "STARTS_WITH" are
            // accepted.
            var match = (JsonScanner.Get(args, "match") ?? "contains").ToLowerInvariant();
            var kindFilter = JsonScanner.Get(args, "kind");
            var projectFilter = JsonScanner.Get(args, "project");
            // Defaults to 50 rows; a limit of zero or less turns truncation off (see the check
            // further down).
            var limit = JsonScanner.GetInt(args, "limit", 50);

            if (string.IsNullOrEmpty(query))
                return Failure("query is required.");

            // The mode is checked before any workspace work, so a bad mode fails without
            // searching.
            if (match != "contains" && match != "exact" && match != "starts_with")
                return Failure("match must be one of: exact, starts_with, contains.");

            var started = Stopwatch.StartNew();
            // The snapshot is taken once and passed to both the search and SymbolRow.From, so
            // every row is built against the same solution even if the workspace changes mid-call.
            var solution = _workspace.CurrentSolution;

            // For query "load", contains matches "LoadAsync" and "Reload", starts_with matches
            // only "LoadAsync", and exact matches neither.
            Func<string, bool> predicate;
            switch (match)
            {
                case "exact":
                    predicate = name => string.Equals(name, query, StringComparison.OrdinalIgnoreCase);
                    break;
                case "starts_with":
                    predicate = name => name.StartsWith(query, StringComparison.OrdinalIgnoreCase);
                    break;
                default:
                    predicate = name => name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                    break;
            }

            // The SymbolFilter only narrows the search coarsely. MatchesKind later applies the
            // exact kind, so kind=method searches all members and then drops properties, fields
            // and events.
            var filter = FilterForKind(kindFilter);

            IEnumerable<ISymbol> found;

            if (!string.IsNullOrEmpty(projectFilter))
            {
                // Project names are compared ignoring case, and the first project with that name
                // wins.
                var project = solution.Projects.FirstOrDefault(p =>
                    string.Equals(p.Name, projectFilter, StringComparison.OrdinalIgnoreCase));

                // The failure lists every project name so the caller can retry with a valid one.
                if (project == null)
                    return Failure("No project named '" + projectFilter + "' in the solution. Projects: " +
                                   string.Join(", ", solution.Projects.Select(p => p.Name)) + ".");

                // Only declarations in source are searched; types that exist only in referenced
                // assemblies are never found.
                found = await SymbolFinder.FindSourceDeclarationsAsync(project, predicate, filter, ct).ConfigureAwait(false);
            }
            else
            {
                found = await SymbolFinder.FindSourceDeclarationsAsync(solution, predicate, filter, ct).ConfigureAwait(false);
            }

            var rows = new List<SymbolRow>();
            // Rows are keyed on display text, file and line. The same declaration reached more
            // than once keeps one row, while overloads declared on different lines stay separate.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var symbol in found)
            {
                // Checked once per symbol, because a broad contains query can return a large set.
                ct.ThrowIfCancellationRequested();

                // Skips compiler-generated symbols such as implicit default constructors, which
                // have no declaration of their own in source.
                if (symbol.IsImplicitlyDeclared)
                    continue;

                if (!MatchesKind(symbol, kindFilter))
                    continue;

                // SymbolRow.From may return null, and such symbols are dropped rather than
                // written.
                var row = SymbolRow.From(symbol, solution, query);

                if (row == null)
                    continue;

                var key = row.Display + "|" + row.FilePath + "|" + row.Line;

                if (!seen.Add(key))
                    continue;

                rows.Add(row);
            }

            // Sorting comes before truncation, so the limit keeps the first rows in
            // SymbolRow.Compare order, not the order in which they were found.
            rows.Sort(SymbolRow.Compare);

            var truncated = false;
            var returned = rows;

            // With 73 rows and a limit of 50, the first 50 are returned: totalCount 73,
            // returnedCount 50, truncated true.
            if (limit > 0 && rows.Count > limit)
            {
                returned = rows.GetRange(0, limit);
                truncated = true;
            }

            var w = new JsonWriter();
            w.BeginObject()
                .Prop("success", true)
                .Prop("source", "roslyn")
                .Prop("query", query)
                .Prop("match", match)
                .Prop("kind", kindFilter)
                .Prop("project", projectFilter)
                .Prop("totalCount", rows.Count)
                .Prop("returnedCount", returned.Count)
                .Prop("truncated", truncated)
                .Prop("durationMs", (int)started.ElapsedMilliseconds)
                .Prop("bindingMethod", "vsix-inproc");

            // The hint is only added when the search found nothing at all.
            if (rows.Count == 0)
                w.Prop("hint", "Nothing matched. Only symbols declared in this solution's source are searched -- framework and NuGet types are not. Try match=contains, or a shorter query.");

            w.Name("symbols").BeginArray();

            foreach (var row in returned)
                row.Write(w);

            w.EndArray();

            return w.EndObject().ToString();
        }

        /// <summary>
        /// Maps a kind name, after lowercasing, to a Roslyn search filter. A null, empty or
        /// unrecognised kind searches types and members, and only "namespace" brings namespaces
        /// into the search.
        /// </summary>
        static SymbolFilter FilterForKind(string kind)
        {
            if (string.IsNullOrEmpty(kind))
                return SymbolFilter.TypeAndMember;

            switch (kind.ToLowerInvariant())
            {
                case "class":
                case "interface":
                case "struct":
                case "enum":
                case "type":
                case "delegate":
                    return SymbolFilter.Type;

                case "method":
                case "property":
                case "field":
                case "event":
                case "member":
                    return SymbolFilter.Member;

                case "namespace":
                    return SymbolFilter.Namespace;

                default:
                    return SymbolFilter.TypeAndMember;
            }
        }

        /// <summary>
        /// Exact kind check applied to each search result. "type" accepts any named type and
        /// "member" accepts anything that is neither a named type nor a namespace. Any other kind
        /// must equal KindOf for the symbol, compared ordinally after lowercasing. With no kind
        /// given, every symbol passes.
        /// </summary>
        static bool MatchesKind(ISymbol symbol, string kind)
        {
            if (string.IsNullOrEmpty(kind))
                return true;

            var k = kind.ToLowerInvariant();

            if (k == "type")
                return symbol is INamedTypeSymbol;

            if (k == "member")
                return !(symbol is INamedTypeSymbol) && !(symbol is INamespaceSymbol);

            return string.Equals(KindOf(symbol), k, StringComparison.Ordinal);
        }

        /// <summary>
        /// Resolves one symbol from the arguments and writes its name, modifiers, containers,
        /// documentation, kind-specific details and declaration sites. For a named type it can also
        /// list the type's members when include_members is true.
        /// </summary>
        public async Task<string> GetSymbolInfoAsync(string argumentsJson, CancellationToken ct)
        {
            var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            var includeMembers = IsTrue(JsonScanner.GetRaw(args, "include_members"));
            // Defaults to 60 members.
            var maxMembers = JsonScanner.GetInt(args, "member_limit", 60);

            var started = Stopwatch.StartNew();
            var lookup = await ResolveSymbolAsync(args, ct).ConfigureAwait(false);

            if (lookup.Error != null)
                return SymbolFailure(lookup, args);

            var symbol = lookup.Symbol;
            var solution = lookup.Solution;

            var w = new JsonWriter();
            w.BeginObject()
                .Prop("success", true)
                .Prop("source", "roslyn")
                .Prop("resolvedBy", lookup.ResolvedBy)
                .Prop("name", symbol.Name)
                .Prop("kind", KindOf(symbol))
                .Prop("display", symbol.ToDisplayString())
                .Prop("signature", symbol.ToDisplayString(SignatureFormat))
                .Prop("accessibility", symbol.DeclaredAccessibility.ToString().ToLowerInvariant())
                .Prop("isStatic", symbol.IsStatic)
                .Prop("isAbstract", symbol.IsAbstract)
                .Prop("isVirtual", symbol.IsVirtual)
                .Prop("isOverride", symbol.IsOverride)
                .Prop("isSealed", symbol.IsSealed)
                .Prop("containingType", symbol.ContainingType == null ? null : symbol.ContainingType.ToDisplayString())
                .Prop("containingNamespace", symbol.ContainingNamespace == null || symbol.ContainingNamespace.IsGlobalNamespace ? null : symbol.ContainingNamespace.ToDisplayString())
                .Prop("assembly", symbol.ContainingAssembly == null ? null : symbol.ContainingAssembly.Name)
                .Prop("isFromMetadata", !symbol.Locations.Any(l => l.IsInSource))
                .Prop("documentation", DocSummary(symbol))
                .Prop("durationMs", (int)started.ElapsedMilliseconds)
                .Prop("bindingMethod", "vsix-inproc");

            // These writers add properties and arrays to the root object while it is still open,
            // so they must run before the final EndObject.
            WriteDocumentationSections(w, symbol);

            WriteKindSpecifics(w, symbol);

            WriteDeclarations(w, symbol, solution);

            var type = symbol as INamedTypeSymbol;

            if (includeMembers && type != null)
            {
                var members = VisibleMembers(type, true).ToList();
                // A member_limit of zero or less shows every member; memberCount still reports the
                // full number.
                var shown = maxMembers > 0 && members.Count > maxMembers ? members.GetRange(0, maxMembers) : members;

                w.Prop("memberCount", members.Count).Prop("membersTruncated", shown.Count < members.Count);
                w.Name("members").BeginArray();

                foreach (var member in shown)
                {
                    w.BeginObject()
                        .Prop("kind", KindOf(member))
                        .Prop("signature", member.ToDisplayString(MemberFormat))
                        .Prop("documentation", DocSummary(member))
                        .EndObject();
                }

                w.EndArray();
            }

            return w.EndObject().ToString();
        }

        /// <summary>
        /// Adds returnsDoc, remarksDoc and parameterDocs from the symbol's XML documentation. Each
        /// is left out when DocXml gives nothing or Collapse returns null, so the output carries no
        /// empty keys for missing sections.
        /// </summary>
        static void WriteDocumentationSections(JsonWriter w, ISymbol symbol)
        {
            var doc = DocXml(symbol);

            if (doc == null)
                return;

            var returns = Collapse(Text(doc.Element("returns")));
            var remarks = Collapse(Text(doc.Element("remarks")));

            if (returns != null)
                w.Prop("returnsDoc", returns);

            if (remarks != null)
                w.Prop("remarksDoc", remarks);

            var paramDocs = doc.Elements("param").ToList();

            if (paramDocs.Count == 0)
                return;

            w.Name("parameterDocs").BeginArray();

            foreach (var p in paramDocs)
            {
                // A param element without a name attribute yields a null name, because casting a
                // null XAttribute to string gives null.
                w.BeginObject()
                    .Prop("name", (string)p.Attribute("name"))
                    .Prop("documentation", Collapse(p.Value))
                    .EndObject();
            }

            w.EndArray();
        }

        /// <summary>
        /// Adds fields for the first kind that matches, in the order method, property, field,
        /// event, named type. The early returns keep each symbol to one branch, and any other kind,
        /// such as a namespace, adds nothing.
        /// </summary>
        static void WriteKindSpecifics(JsonWriter w, ISymbol symbol)
        {
            var method = symbol as IMethodSymbol;

            if (method != null)
            {
                // ReturnsVoid is tested first so a void method reports the plain word "void".
                w.Prop("returnType", method.ReturnsVoid ? "void" : method.ReturnType.ToDisplayString())
                    .Prop("isAsync", method.IsAsync)
                    .Prop("isExtensionMethod", method.IsExtensionMethod)
                    .Prop("isGeneric", method.IsGenericMethod);

                w.Name("parameters").BeginArray();

                foreach (var p in method.Parameters)
                {
                    // refKind is null for an ordinary parameter and otherwise the lowercased enum
                    // name, such as "ref" or "out".
                    w.BeginObject()
                        .Prop("name", p.Name)
                        .Prop("type", p.Type.ToDisplayString())
                        .Prop("refKind", p.RefKind == RefKind.None ? null : p.RefKind.ToString().ToLowerInvariant())
                        .Prop("isOptional", p.IsOptional)
                        .Prop("isParams", p.IsParams)
                        .EndObject();
                }

                w.EndArray();
                return;
            }

            var property = symbol as IPropertySymbol;

            if (property != null)
            {
                w.Prop("type", property.Type.ToDisplayString())
                    .Prop("hasGetter", property.GetMethod != null)
                    .Prop("hasSetter", property.SetMethod != null)
                    .Prop("isIndexer", property.IsIndexer);
                return;
            }

            var field = symbol as IFieldSymbol;

            if (field != null)
            {
                // constantValue is formatted with the invariant culture, so 1.5 is written as
                // "1.5" on any machine. A field with no constant, or a constant whose value is
                // null, writes null.
                w.Prop("type", field.Type.ToDisplayString())
                    .Prop("isConst", field.IsConst)
                    .Prop("isReadOnly", field.IsReadOnly)
                    .Prop("constantValue", field.HasConstantValue && field.ConstantValue != null ? Convert.ToString(field.ConstantValue, CultureInfo.InvariantCulture) : null);
                return;
            }

            var evt = symbol as IEventSymbol;

            if (evt != null)
            {
                w.Prop("type", evt.Type.ToDisplayString());
                return;
            }

            var named = symbol as INamedTypeSymbol;

            if (named != null)
            {
                // System.Object is left out, so a plain class reports a null baseType, as does an
                // interface, whose BaseType is null.
                w.Prop("typeKind", named.TypeKind.ToString().ToLowerInvariant())
                    .Prop("isGeneric", named.IsGenericType)
                    .Prop("baseType", named.BaseType == null || named.BaseType.SpecialType == SpecialType.System_Object ? null : named.BaseType.ToDisplayString());
                w.Name("interfaces").BeginArray();

                // Lists only the interfaces the type declares directly, unlike the relation
                // search, which walks AllInterfaces.
                foreach (var i in named.Interfaces)
                    w.Value(i.ToDisplayString());

                w.EndArray();
            }
        }

        /// <summary>
        /// Writes one entry per symbol location, so a partial class declared in two files gives two
        /// entries. A location outside source gets only inSource false and the containing assembly
        /// name.
        /// </summary>
        static void WriteDeclarations(JsonWriter w, ISymbol symbol, Solution solution)
        {
            w.Name("declarations").BeginArray();

            foreach (var location in symbol.Locations)
            {
                if (!location.IsInSource)
                {
                    w.BeginObject().Prop("inSource", false).Prop("assembly", symbol.ContainingAssembly == null ? null : symbol.ContainingAssembly.Name).EndObject();
                    continue;
                }

                var span = location.GetLineSpan();
                // The document is found through its syntax tree. When that tree is not part of the
                // solution, project is null but path, line and column are still written.
                var docId = solution.GetDocumentId(location.SourceTree);
                var doc = docId == null ? null : solution.GetDocument(docId);

                w.BeginObject()
                    .Prop("inSource", true)
                    .Prop("filePath", span.Path)
                    .Prop("line", span.StartLinePosition.Line + 1)
                    .Prop("column", span.StartLinePosition.Character + 1)
                    .Prop("project", doc == null ? null : doc.Project.Name)
                    .EndObject();
            }

            w.EndArray();
        }

        /// <summary>
        /// Resolves a symbol and collects rows for one of six relations. For several relations a
        /// note explains why the list is empty. All relations except base_types are sorted before
        /// the shared limit is applied.
        /// </summary>
        public async Task<string> FindRelatedSymbolsAsync(string argumentsJson, CancellationToken ct)
        {
            var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            // A missing relation becomes empty and fails before any symbol lookup is attempted.
            var relation = (JsonScanner.Get(args, "relation") ?? "").ToLowerInvariant();
            // Defaults to 100 rows.
            var limit = JsonScanner.GetInt(args, "limit", 100);

            if (string.IsNullOrEmpty(relation))
                return Failure("relation is required. One of: base_types, derived_types, implementations, overrides, callers, callees.");

            var started = Stopwatch.StartNew();
            var lookup = await ResolveSymbolAsync(args, ct).ConfigureAwait(false);

            if (lookup.Error != null)
                return SymbolFailure(lookup, args);

            var symbol = lookup.Symbol;
            var solution = lookup.Solution;

            var rows = new List<RelatedRow>();
            string note = null;

            switch (relation)
            {
                case "base_types":
                    note = CollectBaseTypes(symbol, solution, rows);
                    break;

                case "derived_types":
                    note = await CollectDerivedAsync(symbol, solution, rows, ct).ConfigureAwait(false);
                    break;

                case "implementations":
                    // Passing null for the project set searches the whole solution.
                    foreach (var impl in await SymbolFinder.FindImplementationsAsync(symbol, solution, null, ct).ConfigureAwait(false))
                        rows.Add(RelatedRow.From(impl, solution, "implements"));

                    if (rows.Count == 0)
                        note = "Nothing implements this. 'implementations' answers for interfaces and their members; for a virtual or abstract member use relation=overrides.";
                    break;

                case "overrides":
                    foreach (var over in await SymbolFinder.FindOverridesAsync(symbol, solution, null, ct).ConfigureAwait(false))
                        rows.Add(RelatedRow.From(over, solution, "overrides"));

                    if (rows.Count == 0)
                        note = "Nothing overrides this. 'overrides' answers for virtual and abstract members; for an interface use relation=implementations.";
                    break;

                case "callers":
                    // Each caller row carries the 1-based source lines of its call sites, and
                    // locations outside source are dropped. Callers whose IsDirect is false are
                    // labelled "indirect", and direct ones get no label.
                    foreach (var caller in await SymbolFinder.FindCallersAsync(symbol, solution, ct).ConfigureAwait(false))
                    {
                        ct.ThrowIfCancellationRequested();

                        var sites = caller.Locations.Where(l => l.IsInSource).Select(l => l.GetLineSpan().StartLinePosition.Line + 1).ToList();
                        var row = RelatedRow.From(caller.CallingSymbol, solution, caller.IsDirect ? null : "indirect");
                        row.CallSiteLines = sites;
                        rows.Add(row);
                    }
                    break;

                case "callees":
                    note = await CollectCalleesAsync(symbol, solution, rows, ct).ConfigureAwait(false);
                    break;

                default:
                    // An unknown relation is reported only after the symbol has been resolved, so
                    // a failed lookup's error takes priority.
                    return Failure("Unknown relation '" + relation + "'. One of: base_types, derived_types, implementations, overrides, callers, callees.");
            }

            // Base types keep their inheritance order, nearest first.
            if (relation != "base_types")
                rows.Sort(RelatedRow.Compare);

            var truncated = false;
            var returned = rows;

            // The same limit rule applies as in the search: zero or less returns every row.
            if (limit > 0 && rows.Count > limit)
            {
                returned = rows.GetRange(0, limit);
                truncated = true;
            }

            var w = new JsonWriter();
            w.BeginObject()
                .Prop("success", true)
                .Prop("source", "roslyn")
                .Prop("relation", relation)
                .Prop("resolvedBy", lookup.ResolvedBy)
                .Prop("symbol", symbol.ToDisplayString())
                .Prop("symbolKind", KindOf(symbol))
                .Prop("totalCount", rows.Count)
                .Prop("returnedCount", returned.Count)
                .Prop("truncated", truncated)
                .Prop("note", note)
                .Prop("durationMs", (int)started.ElapsedMilliseconds)
                .Prop("bindingMethod", "vsix-inproc");

            w.Name("related").BeginArray();

            foreach (var row in returned)
                row.Write(w);

            w.EndArray();

            return w.EndObject().ToString();
        }

        /// <summary>
        /// Fills rows for base_types and returns a note only when nothing was added. For a type, it
        /// walks the base chain nearest first, stopping before object, and then adds every
        /// interface, including inherited ones. For class C : B with B : A, B is labelled "base
        /// (1)" and A "base (2)".
        /// </summary>
        static string CollectBaseTypes(ISymbol symbol, Solution solution, List<RelatedRow> rows)
        {
            var type = symbol as INamedTypeSymbol;

            if (type != null)
            {
                var depth = 0;

                for (var b = type.BaseType; b != null; b = b.BaseType)
                {
                    if (b.SpecialType == SpecialType.System_Object)
                        break;

                    // The pre-increment makes the nearest base type depth 1.
                    rows.Add(RelatedRow.From(b, solution, "base (" + (++depth) + ")"));
                }

                foreach (var i in type.AllInterfaces)
                    rows.Add(RelatedRow.From(i, solution, "interface"));

                return rows.Count == 0 ? "'" + type.Name + "' has no base type other than object and implements no interfaces." : null;
            }

            // For a member: the member it overrides, and the interface members it implements.
            ISymbol overridden = OverriddenMember(symbol);

            if (overridden != null)
                rows.Add(RelatedRow.From(overridden, solution, "overridden"));

            foreach (var impl in ImplementedInterfaceMembers(symbol))
                rows.Add(RelatedRow.From(impl, solution, "implemented"));

            return rows.Count == 0 ? "'" + symbol.Name + "' does not override anything and implements no interface member." : null;
        }

        /// <summary>
        /// Only methods, properties and events can override something; each gives back its
        /// immediate overridden member, one level up, and other kinds give null.
        /// </summary>
        static ISymbol OverriddenMember(ISymbol symbol)
        {
            var method = symbol as IMethodSymbol;
            if (method != null) return method.OverriddenMethod;

            var property = symbol as IPropertySymbol;
            if (property != null) return property.OverriddenProperty;

            var evt = symbol as IEventSymbol;
            if (evt != null) return evt.OverriddenEvent;

            return null;
        }

        /// <summary>
        /// Lazily yields the interface members this symbol implements. Explicit implementations
        /// come first. Then every interface of the containing type is checked for members whose
        /// implementation is exactly this symbol, such as a public Dispose implementing
        /// IDisposable.Dispose.
        /// </summary>
        static IEnumerable<ISymbol> ImplementedInterfaceMembers(ISymbol symbol)
        {
            IEnumerable<ISymbol> explicitImpls = Enumerable.Empty<ISymbol>();

            var method = symbol as IMethodSymbol;
            if (method != null) explicitImpls = method.ExplicitInterfaceImplementations.Cast<ISymbol>();

            var property = symbol as IPropertySymbol;
            if (property != null) explicitImpls = property.ExplicitInterfaceImplementations.Cast<ISymbol>();

            var evt = symbol as IEventSymbol;
            if (evt != null) explicitImpls = evt.ExplicitInterfaceImplementations.Cast<ISymbol>();

            // Compares by Roslyn symbol equality rather than object reference, so a member already
            // yielded as an explicit implementation is not yielded again by the implicit scan.
            var yielded = new HashSet<ISymbol>(SymbolEqualityComparer.Default);

            foreach (var impl in explicitImpls)
            {
                yielded.Add(impl);
                yield return impl;
            }

            var containing = symbol.ContainingType;

            // A symbol with no containing type, such as a top-level type, has no interface members
            // to implement, so only explicit results, if any, are returned.
            if (containing == null)
                yield break;

            foreach (var iface in containing.AllInterfaces)
            {
                foreach (var member in iface.GetMembers())
                {
                    // A member with a matching name that is not the type's chosen implementation
                    // is skipped, because the implementation found must be this exact symbol.
                    var impl = containing.FindImplementationForInterfaceMember(member);

                    if (impl != null && SymbolEqualityComparer.Default.Equals(impl, symbol) && yielded.Add(member))
                        yield return member;
                }
            }
        }
    }
}
