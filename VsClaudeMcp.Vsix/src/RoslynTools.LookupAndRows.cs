using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Rename;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using VsClaudeMcp.Contracts;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Roslyn-powered tools, served from inside Visual Studio. They answer semantic
    /// questions - "who calls this", "which symbols carry this name" - from Roslyn's
    /// compilation model, which the live VisualStudioWorkspace holds for every open
    /// project. Answers come from the symbol binding, not from file text.
    /// </summary>
    internal sealed partial class RoslynTools
    {
        /// <summary>
        /// Work out WHICH symbol a request refers to, shared by the symbol tools.
        ///
        /// Two ways in, because the caller may have either:
        ///  - file_path + line (+ column, default 1): a position in the code. This is the
        ///    unambiguous form. The column is optional and defaults to the start of the line.
        ///  - symbol: a name. Searched across the whole source-declared solution. An
        ///    overloaded or duplicated name is NOT guessed at silently - that returns a
        ///    candidate list the caller can disambiguate by passing a position.
        /// </summary>
        private async Task<SymbolLookup> ResolveSymbolAsync(Dictionary<string, string> args, CancellationToken ct)
        {
            var solution = _workspace.CurrentSolution;
            var result = new SymbolLookup { Solution = solution };

            var filePath = JsonScanner.Get(args, "file_path");
            var line = JsonScanner.GetInt(args, "line", 0);
            var column = JsonScanner.GetInt(args, "column", 1);
            var name = JsonScanner.Get(args, "symbol");

            // A position wins over a name. When both are given, the symbol argument is ignored,
            // even if the position then fails to resolve.
            if (!string.IsNullOrEmpty(filePath) && line > 0)
            {
                // A zero or negative column is treated as the start of the line, not rejected.
                if (column < 1) column = 1;

                var documentIds = ResolveDocumentIds(solution, filePath);
                if (documentIds.IsDefaultOrEmpty)
                {
                    result.Error = $"'{filePath}' is not part of any project in the open solution.";
                    return result;
                }

                // A linked file can belong to several projects; the first document id is taken, so
                // the symbol binds in that project's compilation only.
                var document = solution.GetDocument(documentIds[0]);
                if (document == null)
                {
                    result.Error = $"Could not open '{filePath}' as a document.";
                    return result;
                }

                var text = await document.GetTextAsync(ct).ConfigureAwait(false);
                // Line is 1-based and already known to be positive, so only the upper bound needs
                // checking before indexing Lines with line - 1.
                if (line > text.Lines.Count)
                {
                    result.Error = $"Line {line} is past the end of the file ({text.Lines.Count} lines).";
                    return result;
                }

                var textLine = text.Lines[line - 1];
                // Columns are 1-based and clamped to the line's end, so a column past the end
                // lands on the last character rather than spilling into the next line. For
                // example, column 50 on a 20-character line starting at offset 100 gives min(149,
                // 120) = 120.
                var position = Math.Min(textLine.Start + (column - 1), textLine.End);

                var symbol = await SymbolFinder.FindSymbolAtPositionAsync(
                    document, position, ct).ConfigureAwait(false);

                if (symbol == null)
                {
                    result.Error = $"No symbol at {line}:{column}. The position may be whitespace, a comment, or punctuation.";
                    return result;
                }

                result.Symbol = symbol;
                result.ResolvedBy = "position";
                return result;
            }

            if (string.IsNullOrEmpty(name))
            {
                result.Error = "Give either file_path and line (a position in the code), or symbol (a name to look up).";
                return result;
            }

            // A bare name is the *last* segment. "Salary.GetPayslips" matches on the
            // trailing "GetPayslips" and then confirms the containing type - that keeps
            // the common case ("GetPayslips", which is unique) a one-token query while
            // still letting someone disambiguate same-named overloads by type.
            var dot = name.LastIndexOf('.');
            // The search runs on the last dotted segment only, because the declaration predicate
            // sees bare names. A trailing dot leaves an empty short name, which matches nothing
            // and ends in the "no symbol" error.
            var shortName = dot >= 0 ? name.Substring(dot + 1) : name;

            var found = await SymbolFinder.FindSourceDeclarationsAsync(
                solution,
                n => string.Equals(n, shortName, StringComparison.Ordinal),
                SymbolFilter.TypeAndMember,
                ct).ConfigureAwait(false);

            var matches = new List<ISymbol>();
            // Partial declarations and multi-project compilations can yield the same symbol more
            // than once. The comparer collapses those so one logical symbol never counts as an
            // overload.
            var seen = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
            foreach (var symbol in found)
            {
                // Compiler-generated members (default constructors, property accessors and the
                // like) share names with real ones and would turn unique names into false
                // ambiguities.
                if (symbol.IsImplicitlyDeclared) continue;
                if (dot >= 0)
                {
                    // Confirm the qualified form matched: compare against the containing
                    // type and name only, without a parameter list.
                    if (!symbol.ToDisplayString(SymbolDisplayFormat.CSharpErrorMessageFormat
                            .WithMemberOptions(SymbolDisplayMemberOptions.IncludeContainingType))
                        .EndsWith(name, StringComparison.Ordinal)) continue;
                }
                // Insertion order is kept, so candidates appear in the order the finder returned
                // them.
                if (seen.Add(symbol)) matches.Add(symbol);
            }

            if (matches.Count == 0)
            {
                result.Error = $"No symbol named '{name}' is declared in this solution's source. Use find_symbol with match=contains to search, or pass a position (file_path and line) instead.";
                return result;
            }

            // Several matches are an error by design. The candidates go back so the caller can
            // retry with a position instead of being handed a guess.
            if (matches.Count > 1)
            {
                result.Error = $"{matches.Count} symbols are named '{name}'. Pass a position (file_path and line), or a more qualified name such as 'Type.{shortName}'.";
                result.Candidates = matches;
                return result;
            }

            result.Symbol = matches[0];
            result.ResolvedBy = "name";
            return result;
        }

        /// <summary>
        /// A resolution failure. When the lookup found several candidates they are
        /// returned as structured data - a caller can pick one and retry with its
        /// file_path + line, without a second call to find them.
        ///
        /// `source` is always present, including on failure.
        /// </summary>
        private static string SymbolFailure(SymbolLookup lookup, Dictionary<string, string> args)
        {
            var w = new JsonWriter();
            w.BeginObject().Prop("success", false).Prop("source", "roslyn").Prop("error", lookup.Error)
                .Prop("filePath", JsonScanner.Get(args, "file_path"))
                .Prop("bindingMethod", "vsix-inproc");
            if (lookup.Candidates != null)
            {
                w.Name("candidates").BeginArray();
                // The candidate list is capped at 20 so a very common name cannot bloat the
                // response. The count in the error message still reports the full number.
                foreach (var c in lookup.Candidates.Take(20))
                {
                    var loc = FirstSourceLocation(c);
                    w.BeginObject()
                        .Prop("display", c.ToDisplayString())
                        .Prop("kind", KindOf(c))
                        .Prop("filePath", loc.HasValue ? loc.Value.Path : null)
                        .Prop("line", loc.HasValue ? (int?)(loc.Value.StartLinePosition.Line + 1) : null)
                        .EndObject();
                }
                w.EndArray();
            }
            return w.EndObject().ToString();
        }

        private static string KindOf(ISymbol symbol)
        {
            // Named types report their type kind (class, interface, struct, enum, delegate...)
            // rather than the generic "namedtype".
            if (symbol is INamedTypeSymbol nt) return nt.TypeKind.ToString().ToLowerInvariant();
            if (symbol is IMethodSymbol m)
            {
                switch (m.MethodKind)
                {
                    // Instance and static constructors are reported alike, since callers treat
                    // both as "constructor".
                    case MethodKind.Constructor:
                    case MethodKind.StaticConstructor:
                        return "constructor";
                    case MethodKind.LocalFunction: return "local function";
                    case MethodKind.AnonymousFunction: return "lambda";
                    default: return "method";
                }
            }
            // Everything else falls back to the lowercased SymbolKind, e.g. "property", "field",
            // "event", "parameter".
            return symbol.Kind.ToString().ToLowerInvariant();
        }

        // ------------------------------------------------------------------ documentation

        /// <summary>
        /// The symbol's doc-comment XML, parsed. Some symbols throw on read; that
        /// degrades to no documentation rather than failing the tool.
        /// </summary>
        private static XElement DocXml(ISymbol symbol)
        {
            string xml;
            // Reading the doc XML, or parsing it, can throw; either failure counts as "no
            // documentation" so one bad comment does not fail the whole tool.
            try { xml = symbol.GetDocumentationCommentXml(null, false); }
            catch { return null; }
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try { return XDocument.Parse(xml).Root; }
            catch { return null; }
        }

        private static string DocSummary(ISymbol symbol)
        {
            var root = DocXml(symbol);
            return root == null ? null : Collapse(Text(root.Element("summary")));
        }

        /// <summary>The element's text, or null when the element is missing.</summary>
        private static string Text(XElement element) => element == null ? null : element.Value;

        /// <summary>Collapses internal whitespace - doc XML is pretty-printed across lines - and caps the length.</summary>
        private static string Collapse(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var sb = new StringBuilder(value.Length);
            var pendingSpace = false;
            foreach (var c in value)
            {
                if (char.IsWhiteSpace(c))
                {
                    // A run of whitespace collapses to a single space, and leading whitespace is
                    // dropped because the builder is still empty. Trailing whitespace never emits,
                    // since a pending space is only written before the next non-space character.
                    pendingSpace = sb.Length > 0;
                    continue;
                }
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);
            }
            var text = sb.ToString();
            // Output is capped at 400 characters plus "...", so it can reach 403 characters. Text
            // that was all whitespace was already rejected above, so the empty check here is only
            // a guard.
            return text.Length == 0 ? null : text.Length > 400 ? text.Substring(0, 400) + "..." : text;
        }

        /// <summary>
        /// Full display format for a definition: accessibility, modifiers, containing type,
        /// parameter types and names, return type. Compact enough to read, complete enough
        /// that a caller doesn't need a second round trip for a signature.
        /// </summary>
        private static readonly SymbolDisplayFormat SignatureFormat = new SymbolDisplayFormat(
            globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
            typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypes,
            genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
            memberOptions: SymbolDisplayMemberOptions.IncludeParameters
                        | SymbolDisplayMemberOptions.IncludeType
                        | SymbolDisplayMemberOptions.IncludeContainingType
                        | SymbolDisplayMemberOptions.IncludeModifiers
                        | SymbolDisplayMemberOptions.IncludeAccessibility
                        | SymbolDisplayMemberOptions.IncludeRef,
            parameterOptions: SymbolDisplayParameterOptions.IncludeName
                            | SymbolDisplayParameterOptions.IncludeType
                            | SymbolDisplayParameterOptions.IncludeDefaultValue
                            | SymbolDisplayParameterOptions.IncludeExtensionThis
                            | SymbolDisplayParameterOptions.IncludeParamsRefOut,
            miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes
                                | SymbolDisplayMiscellaneousOptions.EscapeKeywordIdentifiers);

        /// <summary>A shorter format for lists, where the containing type is already the grouping.</summary>
        private static readonly SymbolDisplayFormat MemberFormat = new SymbolDisplayFormat(
            globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
            typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameOnly,
            genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
            memberOptions: SymbolDisplayMemberOptions.IncludeParameters
                        | SymbolDisplayMemberOptions.IncludeType
                        | SymbolDisplayMemberOptions.IncludeModifiers
                        | SymbolDisplayMemberOptions.IncludeAccessibility
                        | SymbolDisplayMemberOptions.IncludeRef,
            parameterOptions: SymbolDisplayParameterOptions.IncludeName
                            | SymbolDisplayParameterOptions.IncludeType
                            | SymbolDisplayParameterOptions.IncludeDefaultValue
                            | SymbolDisplayParameterOptions.IncludeExtensionThis
                            | SymbolDisplayParameterOptions.IncludeParamsRefOut,
            miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes
                                | SymbolDisplayMiscellaneousOptions.EscapeKeywordIdentifiers);

        /// <summary>One resolved fix: the action to apply plus the metadata shown to the caller.</summary>
        private sealed class FixCandidate
        {
            public CodeAction Action;
            /// <summary>The solution the action was offered on, which its change is measured against.</summary>
            public Solution Solution;
            public string Title;
            /// <summary>
            /// Holds either "fix" or "refactoring".
            /// </summary>
            public string Kind;          // fix | refactoring
            public string Provider;
            public string EquivalenceKey;
            public List<string> DiagnosticIds = new List<string>();
        }

        /// <summary>The actions offered at a position plus the diagnostics found there - the inputs to choosing (or previewing) a fix.</summary>
        private sealed class FixPlan
        {
            public string Error;
            public List<DiagnosticRow> Diagnostics = new List<DiagnosticRow>();
            public List<FixCandidate> Candidates = new List<FixCandidate>();
            // How much of the provider registry was consulted, and how much of it is installed.
            public int ProvidersConsulted;
            public int RefactoringProvidersConsulted;
            public int RefactoringProvidersInstalled;
            /// <summary>
            /// Set when refactoring providers were cut short, so a caller can tell a partial list
            /// from a complete one.
            /// </summary>
            public bool RefactoringBudgetExceeded;
        }

        /// <summary>One applied change set: which documents moved and by how much.</summary>
        private sealed class FixChange
        {
            public string Error;
            public Solution ChangedSolution;
            public ImmutableArray<CodeActionOperation> Operations;
            public List<FileChange> Changes = new List<FileChange>();
            public int TotalEdits;
        }

        /// <summary>Result of resolving and (optionally) renaming a symbol.</summary>
        private sealed class RenamePlan
        {
            public string Error;
            public string OldName;
            public string SymbolDisplay;
            public string SymbolKind;
            public ISymbol Symbol;
            public Solution Renamed;
            public int TotalEdits;
            public List<FileChange> Changes = new List<FileChange>();

            /// <summary>
            /// A failed plan carries only the error; every other field stays at its default.
            /// </summary>
            public static RenamePlan Failed(string error) => new RenamePlan { Error = error };
        }

        /// <summary>One document that a rename or a code fix will touch, for the change summary.</summary>
        private sealed class FileChange
        {
            public string FilePath;
            public string Project;
            public int EditCount;
            public List<int> Lines;
            public bool InView;

            public void Write(JsonWriter w)
            {
                w.BeginObject().Prop("filePath", FilePath).Prop("project", Project).Prop("editCount", EditCount);
                // inView is written only when true, so ordinary files keep the shorter shape.
                if (InView) w.Prop("inView", true);
                w.Name("lines").BeginArray();
                // Lines must be non-null before Write is called; the field has no initializer.
                foreach (var l in Lines) w.Value(l);
                w.EndArray();
                w.EndObject();
            }
        }

        /// <summary>One compiler diagnostic, a row in the report.</summary>
        private sealed class DiagnosticRow
        {
            public string Id;
            public string Severity;
            public string Message;
            public string FilePath;
            public int Line;
            public int Column;
            public string Project;
            public string Category;

            public static DiagnosticRow From(Diagnostic d, string projectName, string path)
            {
                // Diagnostics outside source (for example project-level ones) report line and
                // column 0. Real positions are 1-based, so 0 marks "no location".
                var location = d.Location.IsInSource ? d.Location.GetLineSpan().StartLinePosition : default(LinePosition);
                return new DiagnosticRow
                {
                    Id = d.Id,
                    Severity = d.Severity == DiagnosticSeverity.Error ? "error"
                             : d.Severity == DiagnosticSeverity.Warning ? "warning" : "info",
                    Message = d.GetMessage(),
                    FilePath = path,
                    Project = projectName,
                    Category = d.Descriptor?.Category,
                    Line = d.Location.IsInSource ? location.Line + 1 : 0,
                    Column = d.Location.IsInSource ? location.Character + 1 : 0
                };
            }

            public static int Compare(DiagnosticRow a, DiagnosticRow b)
            {
                // Sort order is errors first, then warnings, then everything else, and within that
                // by file, line and column. Path comparison ignores case, matching Windows paths.
                int rank(string s) => s == "error" ? 0 : s == "warning" ? 1 : 2;
                var c = rank(a.Severity).CompareTo(rank(b.Severity));
                if (c != 0) return c;
                c = string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = a.Line.CompareTo(b.Line);
                return c != 0 ? c : a.Column.CompareTo(b.Column);
            }

            public void Write(JsonWriter w)
            {
                w.BeginObject()
                    .Prop("id", Id).Prop("severity", Severity).Prop("message", Message)
                    .Prop("filePath", FilePath).Prop("line", Line).Prop("column", Column)
                    .Prop("project", Project).Prop("category", Category)
                    .EndObject();
            }
        }

        /// <summary>One reference site.</summary>
        private sealed class ReferenceRow
        {
            public string FilePath;
            public int Line;
            public int Column;
            public string Project;
            public string Snippet;
            public bool IsDeclaration;
            public bool InView;

            public static async Task<ReferenceRow> FromAsync(
                Location location, Solution solution, bool isDeclaration, CancellationToken ct)
            {
                // References in Razor views live in generated code; only those that map back to a view are kept.
                if (ViewTools.IsRazorGeneratedPath(location.SourceTree?.FilePath))
                {
                    var mapped = location.GetMappedLineSpan();
                    return mapped.HasMappedPath && ViewTools.IsRazorPath(mapped.Path)
                        ? await FromViewAsync(location, mapped, solution, isDeclaration, ct).ConfigureAwait(false)
                        : null;
                }

                var span = location.GetLineSpan();
                var start = span.StartLinePosition;

                string snippet = null;
                string project = null;
                var documentId = solution.GetDocumentId(location.SourceTree);
                if (documentId != null)
                {
                    var document = solution.GetDocument(documentId);
                    if (document != null)
                    {
                        project = document.Project.Name;
                        try
                        {
                            var text = await document.GetTextAsync(ct).ConfigureAwait(false);
                            // The line is bounds-checked because the text may have changed since
                            // the location was computed. Any read failure just leaves the snippet
                            // null.
                            if (start.Line < text.Lines.Count) snippet = text.Lines[start.Line].ToString().Trim();
                        }
                        catch { }
                    }
                }

                return new ReferenceRow
                {
                    FilePath = span.Path,
                    Line = start.Line + 1,
                    Column = start.Character + 1,
                    Project = project,
                    Snippet = snippet,
                    IsDeclaration = isDeclaration
                };
            }

            private static async Task<ReferenceRow> FromViewAsync(
                Location location, FileLinePositionSpan mapped, Solution solution,
                bool isDeclaration, CancellationToken ct)
            {
                var viewPath = mapped.Path;
                // The mapped path is normalised so it can match the full path of an additional
                // document; when normalisation throws, the raw path is kept.
                try { viewPath = Path.GetFullPath(viewPath); } catch { }

                var project = solution.Projects.FirstOrDefault(p =>
                    p.AdditionalDocuments.Any(a => string.Equals(a.FilePath, viewPath, StringComparison.OrdinalIgnoreCase)));

                string snippet = null;
                try
                {
                    var document = project?.AdditionalDocuments
                        .FirstOrDefault(a => string.Equals(a.FilePath, viewPath, StringComparison.OrdinalIgnoreCase));

                    if (document != null)
                    {
                        var text = await document.GetTextAsync(ct).ConfigureAwait(false);
                        if (mapped.StartLinePosition.Line < text.Lines.Count)
                        {
                            var view = text.Lines[mapped.StartLinePosition.Line];
                            snippet = view.ToString().Trim();
                        }
                    }
                    else if (File.Exists(viewPath))
                    {
                        // When no project lists the view, the snippet falls back to reading the
                        // file from disk at the mapped line.
                        snippet = File.ReadLines(viewPath)
                            .Skip(mapped.StartLinePosition.Line).FirstOrDefault()?.Trim();
                    }
                }
                catch { }

                return new ReferenceRow
                {
                    FilePath = viewPath,
                    Line = mapped.StartLinePosition.Line + 1,
                    Column = mapped.StartLinePosition.Character + 1,
                    Project = project?.Name,
                    Snippet = snippet,
                    IsDeclaration = isDeclaration,
                    InView = true
                };
            }

            /// <summary>Declaration first, then by file order - the shape a reader expects.</summary>
            public static int Compare(ReferenceRow a, ReferenceRow b)
            {
                // Declarations sort ahead of references; after that, ties order by file, line and
                // column like diagnostics.
                if (a.IsDeclaration != b.IsDeclaration) return a.IsDeclaration ? -1 : 1;
                var c = string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = a.Line.CompareTo(b.Line);
                return c != 0 ? c : a.Column.CompareTo(b.Column);
            }

            public void Write(JsonWriter w)
            {
                w.BeginObject()
                    .Prop("filePath", FilePath).Prop("line", Line).Prop("column", Column)
                    .Prop("project", Project).Prop("isDeclaration", IsDeclaration)
                    .Prop("snippet", Snippet);
                if (InView) w.Prop("inView", true);
                w.EndObject();
            }
        }

        /// <summary>A symbol resolved (or failed to resolve) from a tool's arguments.</summary>
        private sealed class SymbolLookup
        {
            public ISymbol Symbol;
            public Solution Solution;
            /// <summary>position | name - how the symbol was identified, echoed to the caller.</summary>
            public string ResolvedBy;
            public string Error;
            public List<ISymbol> Candidates;
        }

        /// <summary>One source-declared symbol matching a name query, ranked by how closely it matches.</summary>
        private sealed class SymbolRow
        {
            public string Name;
            public string Display;
            public string Kind;
            public string Containing;
            public string FilePath;
            public string Project;
            public string Accessibility;
            public int Line;
            public int Column;
            public bool IsStatic;
            /// <summary>0 exact name, 1 prefix, 2 anything else.</summary>
            public int Rank;

            public static SymbolRow From(ISymbol symbol, Solution solution, string query)
            {
                var loc = symbol.Locations.FirstOrDefault(l => l.IsInSource);
                // Symbols with no source location produce no row, and callers must drop the null.
                if (loc == null) return null;

                var span = loc.GetLineSpan();
                var documentId = solution.GetDocumentId(loc.SourceTree);
                var document = documentId == null ? null : solution.GetDocument(documentId);

                // Ranking ignores case, while name resolution elsewhere is ordinal. For query
                // "get", a symbol named "Get" ranks 0 and "GetAll" ranks 1.
                var rank = string.Equals(symbol.Name, query, StringComparison.OrdinalIgnoreCase) ? 0
                         : symbol.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 1 : 2;

                string containing = null;
                // The containing type is preferred over the namespace. Symbols in the global
                // namespace get a null containing value instead of an empty string.
                if (symbol.ContainingType != null)
                    containing = symbol.ContainingType.ToDisplayString();
                else if (symbol.ContainingNamespace != null && !symbol.ContainingNamespace.IsGlobalNamespace)
                    containing = symbol.ContainingNamespace.ToDisplayString();

                return new SymbolRow
                {
                    Name = symbol.Name,
                    Display = symbol.ToDisplayString(),
                    Kind = KindOf(symbol),
                    Containing = containing,
                    FilePath = span.Path,
                    Line = span.StartLinePosition.Line + 1,
                    Column = span.StartLinePosition.Character + 1,
                    Project = document?.Project.Name,
                    Accessibility = symbol.DeclaredAccessibility.ToString().ToLowerInvariant(),
                    IsStatic = symbol.IsStatic,
                    Rank = rank
                };
            }

            /// <summary>Best match first, then shorter names, then alphabetical, then by file order.</summary>
            public static int Compare(SymbolRow a, SymbolRow b)
            {
                var c = a.Rank.CompareTo(b.Rank);
                if (c != 0) return c;
                // Among equal ranks, shorter names come first, so "Get" precedes "GetAll" before
                // the alphabetical tie-break applies.
                c = a.Name.Length.CompareTo(b.Name.Length);
                if (c != 0) return c;
                c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                if (c != 0) return c;
                c = string.Compare(a.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : a.Line.CompareTo(b.Line);
            }

            public void Write(JsonWriter w)
            {
                w.BeginObject()
                    .Prop("name", Name).Prop("kind", Kind).Prop("display", Display)
                    .Prop("containing", Containing).Prop("filePath", FilePath)
                    .Prop("line", Line).Prop("column", Column).Prop("project", Project)
                    .Prop("accessibility", Accessibility).Prop("isStatic", IsStatic)
                    .EndObject();
            }
        }

        /// <summary>One symbol related to the queried one - its base, an override, a candidate, a caller's target.</summary>
        private sealed partial class RelatedRow
        {
            public string Display;
            public string Kind;
            public string Signature;
            public string FilePath;
            public int Line;
            public int Column;
            public string Project;
            public bool IsFromMetadata;
            /// <summary>For call-site rows: the lines of the call inside the caller.</summary>
            public List<int> CallSiteLines;
            public string Relationship;

            public static RelatedRow From(ISymbol symbol, Solution solution, string relationship)
            {
                var row = new RelatedRow
                {
                    Display = symbol.ToDisplayString(),
                    Kind = KindOf(symbol),
                    Signature = symbol.ToDisplayString(SignatureFormat),
                    Relationship = relationship,
                    IsFromMetadata = true
                };

                var loc = symbol.Locations.FirstOrDefault(l => l.IsInSource);

                if (loc == null)
                {
                    // For metadata symbols, the assembly name stands in for the project.
                    row.Project = symbol.ContainingAssembly?.Name;
                    return row;
                }

                var span = loc.GetLineSpan();
                var documentId = solution.GetDocumentId(loc.SourceTree);
                var document = documentId == null ? null : solution.GetDocument(documentId);

                row.IsFromMetadata = false;
                row.FilePath = span.Path;
                row.Line = span.StartLinePosition.Line + 1;
                row.Column = span.StartLinePosition.Character + 1;
                row.Project = document?.Project.Name;
                return row;
            }
        }
    }
}
