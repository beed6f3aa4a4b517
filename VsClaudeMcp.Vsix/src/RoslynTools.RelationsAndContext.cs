/*
 * Answers semantic questions about the open solution through Roslyn: the derived-types and callees
 * branches of a related-symbols lookup, and a semantic-context query for one source position. The
 * two collectors append rows to a list the caller supplies. Each returns a message string when
 * that list is still empty, and null otherwise. GetSemanticContextAsync resolves a 1-based line
 * and column to its nearest named enclosing member. It then walks every syntax node of that
 * member's declaration once, counting the types and members it touches in two dictionaries, and
 * writes the ranked results as one JSON object. Bump, Unwrap, FirstSourceLocation and
 * VisibleMembers are the shared helpers for that counting and output.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VsClaudeMcp.Contracts;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.LanguageServices;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// Roslyn-operation dispatcher. The tools are <b>semantic</b> rather than
    /// textual: "what encloses this position", "what derives from this type",
    /// "what calls this method".
    ///
    /// Its results are tagged <c>source: "roslyn"</c>.
    /// </summary>
    internal sealed partial class RoslynTools
    {
        /* ===================== find_related_symbols: derived_types ===================== */

        /// <summary>
        /// Every type that <i>actually</i> derives from <paramref name="symbol"/>,
        /// or — for an interface — every interface derived from it and every
        /// type that implements it.
        /// </summary>
        private static async Task<string> CollectDerivedAsync(ISymbol symbol, Solution solution,
            List<RelatedRow> rows, CancellationToken ct)
        {
            // Only named types have derived types, so any other symbol gets a message naming its
            // kind, and no rows are added.
            var type = symbol as INamedTypeSymbol;
            if (type == null)
                return "derived_types applies to a type. '" + symbol.Name + "' is a " + KindOf(symbol) + ".";

            if (type.TypeKind == TypeKind.Interface)
            {
                // The true argument asks for transitive results, and the null project set searches
                // the whole solution. So for IA <- IB <- IC, asking about IA yields both IB and
                // IC.
                var implementors = await SymbolFinder
                    .FindDerivedInterfacesAsync(type, solution, true, null, ct).ConfigureAwait(false);
                foreach (var r in implementors)
                    rows.Add(RelatedRow.From(r, solution, "derived interface"));

                // Also report the classes that merely implement it, which a caller
                // asking "what is affected by changing X" needs to know about.
                var classes = await SymbolFinder
                    .FindImplementationsAsync(type, solution, null, ct).ConfigureAwait(false);
                foreach (var c in classes)
                    rows.Add(RelatedRow.From(c, solution, "implements"));

                // The emptiness test covers derived interfaces and implementors together, so an
                // interface with only implementing classes still returns null.
                return rows.Count == 0 ? "Nothing derives from or implements '" + type.Name + "'." : null;
            }

            // Every non-interface type takes this path, including structs and enums. The search is
            // transitive over the whole solution, as for interfaces.
            var derived = await SymbolFinder.FindDerivedClassesAsync(
                type, solution, true, null, ct).ConfigureAwait(false);
            foreach (var d in derived)
                rows.Add(RelatedRow.From(d, solution, "derived"));

            return rows.Count == 0 ? "Nothing derives from '" + type.Name + "'." : null;
        }

        /* ===================== find_related_symbols: callees ===================== */

        /// <summary>
        /// What the symbol itself <i>uses</i>, which is what you read when
        /// working out what actually has to change alongside it.
        ///
        /// Found by walking the declaring syntax rather than from a
        /// control-flow analysis.
        /// </summary>
        private async Task<string> CollectCalleesAsync(ISymbol symbol, Solution solution,
            List<RelatedRow> rows, CancellationToken ct)
        {
            // A symbol loaded from metadata has no declaring syntax. A partial member or type has
            // several declarations, and the loop below reads each one.
            var declarations = symbol.DeclaringSyntaxReferences;
            if (declarations.IsDefaultOrEmpty)
                return "'" + symbol.Name + "' is declared outside this solution, so its body cannot be read.";

            // Deduplicates by symbol identity across all declarations, so a method called ten
            // times, or from two partial parts, is listed once.
            var seen = new HashSet<ISymbol>(SymbolEqualityComparer.Default);

            foreach (var reference in declarations)
            {
                ct.ThrowIfCancellationRequested();

                // A syntax tree that maps to no document in this solution is skipped rather than
                // failing the whole query.
                var documentId = solution.GetDocumentId(reference.SyntaxTree);
                var document = documentId == null ? null : solution.GetDocument(documentId);
                if (document == null)
                    continue;

                var model = await document.GetSemanticModelAsync(ct).ConfigureAwait(false);
                if (model == null)
                    continue;

                // The declaring node covers the whole declaration, so names in the signature are
                // walked as well as the body.
                var root = await reference.GetSyntaxAsync(ct).ConfigureAwait(false);

                foreach (var referenced in InvokedSymbols(model, root, ct))
                {
                    // Skipping the symbol itself keeps recursive calls from listing the member as
                    // its own callee.
                    if (SymbolEqualityComparer.Default.Equals(referenced, symbol)) continue; // recursion
                    if (!seen.Add(referenced)) continue;

                    // In-source symbols get a null relation label, and symbols with no source
                    // location are labelled external.
                    rows.Add(RelatedRow.From(referenced, solution,
                        referenced.Locations.Any(l => l.IsInSource) ? null : "external"));
                }
            }

            return rows.Count == 0 ? "'" + symbol.Name + "' calls nothing." : null;
        }

        /// <summary>
        /// The methods, fields, properties and events a body refers to. This keys
        /// off each node's own symbol rather than resolving names.
        /// </summary>
        private static IEnumerable<ISymbol> InvokedSymbols(SemanticModel model, SyntaxNode node, CancellationToken ct)
        {
            // The walk includes the root node itself. Nodes that bind to nothing simply produce no
            // symbol.
            foreach (var n in node.DescendantNodesAndSelf())
            {
                ct.ThrowIfCancellationRequested();

                ISymbol symbol = null;
                try
                {
                    // When binding fails, the first candidate symbol is used instead, so an
                    // ambiguous or inaccessible call still reports a best guess.
                    var info = model.GetSymbolInfo(n, ct);
                    symbol = info.Symbol ?? info.CandidateSymbols.FirstOrDefault();
                }
                catch (ArgumentException)
                {
                    // Nodes that GetSymbolInfo rejects with an exception are skipped one by one,
                    // so a single such node does not abort the enumeration.
                    continue;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                // Compiler-generated symbols have no declaration a reader could open, so they are
                // dropped.
                if (symbol == null || symbol.IsImplicitlyDeclared) continue;

                // Only these four member kinds are yielded. Types, locals, parameters and
                // namespaces met during the walk are ignored.
                switch (symbol.Kind)
                {
                    case SymbolKind.Method:
                    case SymbolKind.Field:
                    case SymbolKind.Property:
                    case SymbolKind.Event:
                        yield return symbol;
                        break;
                }
            }
        }

        /* ===================== get_semantic_context ===================== */

        public async Task<string> GetSemanticContextAsync(string argumentsJson, CancellationToken ct)
        {
            // A null argument string is read as an empty object, so all options take their
            // defaults.
            var args = JsonScanner.ReadObject(argumentsJson ?? "{}");
            string filePath = JsonScanner.Get(args, "file_path");
            // Defaulting line to 0 makes a missing line fail the check below instead of silently
            // meaning the first line.
            int line = JsonScanner.GetInt(args, "line", 0);                 // 1-based
            int column = JsonScanner.GetInt(args, "column", 1);             // 1-based

            // Source is the bulk of this payload, so it defaults on and is
            // bounded rather than all-or-nothing.
            bool includeSource = !IsFalse(JsonScanner.GetRaw(args, "include_source"));
            // External symbols are off unless include_external is explicitly true, while
            // include_source is on unless explicitly false.
            bool includeExternal = IsTrue(JsonScanner.GetRaw(args, "include_external"));
            int maxTypes = JsonScanner.GetInt(args, "max_types", 12);
            int maxMembers = JsonScanner.GetInt(args, "max_members_per_type", 25);
            int maxSourceLines = JsonScanner.GetInt(args, "max_source_lines", 300);

            if (string.IsNullOrEmpty(filePath))
                return Failure("file_path is required.", null);
            if (line < 1)
                return Failure("line is required and is 1-based.", filePath);
            // A column below 1 is treated as column 1 rather than rejected.
            if (column < 1) column = 1;

            var started = Stopwatch.StartNew();

            var solution = _workspace.CurrentSolution;
            var documentIds = ResolveDocumentIds(solution, filePath);
            if (documentIds.IsDefaultOrEmpty)
                return Failure("'" + filePath + "' is not part of any project in the open solution.", filePath);

            // When ResolveDocumentIds returns several ids for the path, only the first document is
            // used.
            var document = solution.GetDocument(documentIds[0]);
            if (document == null)
                return Failure("Could not open '" + filePath + "' as a document.", filePath);

            var text = await document.GetTextAsync(ct).ConfigureAwait(false);
            if (line > text.Lines.Count)
                return Failure("Line " + line + " is past the end of the file (" + text.Lines.Count + " lines).", filePath);

            // LinePosition is 0-based; clamp so a column past the end of a line
            // still resolves to something instead of raising inside Roslyn.
            var lineInfo = text.Lines[line - 1];
            // For example, a line starting at offset 100 with 3 characters ends at 103. Column 10
            // gives 100 + 9 = 109, which is clamped to 103.
            var position = Math.Min(lineInfo.Start + (column - 1), lineInfo.End);

            var model = await document.GetSemanticModelAsync(ct).ConfigureAwait(false);
            if (model == null)
                return Failure("No semantic model for '" + filePath + "'.", filePath);

            // GetEnclosingSymbol can return a local function, lambda or local symbol, which the
            // loop below climbs out of.
            var enclosing = model.GetEnclosingSymbol(position, ct);

            // A lambda or a local fn inside the member is a more precise
            // "enclosing symbol" but one callers do not want to navigate to —
            // they want the method, property, or type, so climb to a named one.
            while (enclosing != null && IsAnonymousScope(enclosing))
                enclosing = enclosing.ContainingSymbol;

            // A namespace as the result means the position lies outside every type, so it is
            // reported as a failure.
            if (enclosing == null || enclosing is INamespaceSymbol)
                return Failure("No member encloses " + line + ":" + column + ". The position may be in" +
                               " a using directive, a namespace declaration, or a comment outside any type.", filePath);

            // A partial member or type can have several declarations. The one in the queried tree
            // is preferred, and any other serves as a fallback.
            var declaration = enclosing.DeclaringSyntaxReferences
                                       .FirstOrDefault(r => r.SyntaxTree == model.SyntaxTree)
                              ?? enclosing.DeclaringSyntaxReferences.FirstOrDefault();

            // If no declaring syntax is found, the span, source and surrounding-type walk are all
            // skipped, but the enclosing block is still written.
            SyntaxNode declarationNode = null;
            if (declaration != null)
                declarationNode = await declaration.GetSyntaxAsync(ct).ConfigureAwait(false);

            var w = new JsonWriter();
            w.BeginObject()
             .Prop("success", true)
             .Prop("source", "roslyn")
             .Prop("filePath", filePath)
             .Prop("line", line)
             .Prop("column", column)
             .Prop("project", document.Project.Name)
             .Prop("bindingMethod", "vsix-inproc");

            w.Name("enclosing").BeginObject()
             .Prop("name", enclosing.Name)
             .Prop("kind", KindOf(enclosing))
             .Prop("signature", enclosing.ToDisplayString(SignatureFormat))
             .Prop("containingType", enclosing.ContainingType == null ? null
                              : enclosing.ContainingType.ToDisplayString())
             .Prop("documentation", DocSummary(enclosing));

            if (declarationNode != null)
            {
                var span = text.Lines.GetLinePositionSpan(declarationNode.Span);
                w.Prop("startLine", span.Start.Line + 1)
                 .Prop("endLine", span.End.Line + 1)
                 .Prop("lineCount", span.End.Line - span.Start.Line + 1);
            }
            w.EndObject();

            // The exact source, from the file itself. Bounding it is more useful
            // than omitting it.
            if (includeSource && declarationNode != null)
            {
                // The text spans the declaration node, including its attributes and signature.
                var source = text.GetSubText(declarationNode.Span).ToString();
                bool srcTruncated = false;

                // A max_source_lines of zero or less disables the cap. For example, with the
                // default 300, a 500-line body keeps its first 300 lines and sets sourceTruncated.
                if (maxSourceLines > 0)
                {
                    // Splitting on a newline alone leaves any carriage return at the end of each
                    // kept line, so CRLF text keeps its line endings after the join.
                    var srcLines = source.Split('\n');
                    if (srcLines.Length > maxSourceLines)
                    {
                        source = string.Join("\n", srcLines.Take(maxSourceLines));
                        srcTruncated = true;
                    }
                }

                w.Prop("sourceText", source)
                 .Prop("sourceTruncated", srcTruncated);
            }

            // --- Surrounding types ---------------------------------------------
            // Collect first and emit once, so the `truncated` flag is known
            // before it is needed rather than patched in afterwards.
            var typeCounts = new Dictionary<ISymbol, int>(SymbolEqualityComparer.Default);
            // useCounts holds members referenced from the declaration and feeds the calls array.
            // typeCounts holds types and feeds the types array.
            var useCounts = new Dictionary<ISymbol, int>(SymbolEqualityComparer.Default);
            // Each skipped occurrence is counted, not each distinct symbol, so one external type
            // used five times adds 5.
            int externalSkipped = 0;

            if (declarationNode != null)
            {
                foreach (var node in declarationNode.DescendantNodesAndSelf())
                {
                    ct.ThrowIfCancellationRequested();

                    ISymbol referenced = null;
                    ITypeSymbol typeOfExpression = null;
                    try
                    {
                        // A node can add two entries, the symbol it binds to and the type of its
                        // expression. An invocation, for example, counts both the method and its
                        // return type.
                        var info = model.GetSymbolInfo(node, ct);
                        referenced = info.Symbol ?? info.CandidateSymbols.FirstOrDefault();

                        // If GetSymbolInfo throws, GetTypeInfo is not reached, and whatever was
                        // already bound for the node is still processed.
                        var typeInfo = model.GetTypeInfo(node, ct);
                        typeOfExpression = typeInfo.Type;
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }

                    foreach (var symbol in new ISymbol[] { referenced, typeOfExpression })
                    {
                        if (symbol == null) continue;

                        // An array has no location of its own: its element type says where it is from.
                        bool fromSource = ((symbol as IArrayTypeSymbol)?.ElementType ?? symbol).Locations.Any(l => l.IsInSource);
                        // The external filter runs before any counting, so with include_external
                        // off, a metadata type never enters typeCounts through this path.
                        if (!fromSource && !includeExternal)
                        {
                            externalSkipped++;
                            continue;
                        }

                        // Fold generic instantiations into their definition, so
                        // List<Foo> and List<Bar> are one entry rather than two.
                        if (symbol is INamedTypeSymbol named)
                        {
                            // Unwrap folds constructed generics into their definition, so
                            // List<Foo> and List<Bar> both count under List<T>.
                            Bump(typeCounts, Unwrap(named));
                            continue;
                        }
                        // Only arrays of named types count as their element type. Other arrays and
                        // type parameters fall through and are not counted.
                        if (symbol is IArrayTypeSymbol arr && arr.ElementType is INamedTypeSymbol element)
                        {
                            Bump(typeCounts, Unwrap(element));
                            continue;
                        }
                        // A member used by the declaration counts once for itself and once for its
                        // containing type, but the type counts only when that type has a source
                        // location.
                        if (symbol.Kind == SymbolKind.Method || symbol.Kind == SymbolKind.Field
                            || symbol.Kind == SymbolKind.Property || symbol.Kind == SymbolKind.Event)
                        {
                            // The enclosing member's own symbol is left out, so its declaration
                            // and any recursive use do not list it as a call.
                            if (!SymbolEqualityComparer.Default.Equals(symbol, enclosing))
                            {
                                Bump(useCounts, symbol);
                                if (symbol.ContainingType != null && symbol.ContainingType.Locations.Any(l => l.IsInSource))
                                    Bump(typeCounts, Unwrap(symbol.ContainingType));
                            }
                        }
                    }
                }
            }

            // The enclosing type itself is the most useful single answer and is
            // wanted even when nothing else references it.
            if (enclosing.ContainingType != null &&
                (includeExternal || enclosing.ContainingType.Locations.Any(l => l.IsInSource)))
            {
                // The containing type gets one extra count here, so it appears even when the body
                // never names it. It still respects the external filter.
                Bump(typeCounts, Unwrap(enclosing.ContainingType));
            }

            // Ranking is by count descending, then by name ignoring case. For example, Foo 5, bar
            // 2, Baz 2 orders as Foo, bar, Baz.
            var rankedTypes = typeCounts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key.Name, StringComparer.OrdinalIgnoreCase)
                                        .Select(kv => kv.Key).ToList();
            // A maxTypes of zero or less means no limit, as with max_members_per_type.
            var shownTypes = maxTypes > 0 && rankedTypes.Count > maxTypes
                ? rankedTypes.GetRange(0, maxTypes)
                : rankedTypes;

            w.Prop("typeCount", rankedTypes.Count)
             .Prop("typesTruncated", shownTypes.Count < rankedTypes.Count)
             .Prop("externalSymbolsSkipped", includeExternal ? 0 : externalSkipped);

            w.Name("types").BeginArray();
            foreach (var type in shownTypes)
            {
                ct.ThrowIfCancellationRequested();

                var named = type as INamedTypeSymbol;
                var at = FirstSourceLocation(type);
                // Comparing against the unwrapped containing type matches the unwrapped keys
                // stored in typeCounts.
                bool isContainingType = enclosing.ContainingType != null &&
                               SymbolEqualityComparer.Default.Equals(type, Unwrap(enclosing.ContainingType));

                w.BeginObject()
                 .Prop("display", type.ToDisplayString())
                 .Prop("kind", KindOf(type))
                 .Prop("isContainingType", isContainingType)
                 .Prop("isFromMetadata", at == null)
                 .Prop("filePath", at == null ? null : at.Value.Path)
                 .Prop("line", at == null ? null : (int?)(at.Value.StartLinePosition.Line + 1))
                 .Prop("documentation", DocSummary(type));

                if (named != null)
                {
                    // A base type of object is omitted as noise. Interfaces have no base type, so
                    // they also report null.
                    w.Prop("baseType", named.BaseType == null || named.BaseType.SpecialType == SpecialType.System_Object
                                       ? null : named.BaseType.ToDisplayString());

                    // Private and internal members are shown only for the containing type. The
                    // list keeps declaration order and is not ranked before capping.
                    var members = VisibleMembers(named, isContainingType).ToList();
                    var shownMembers = maxMembers > 0 && members.Count > maxMembers
                        ? members.GetRange(0, maxMembers)
                        : members;

                    w.Prop("memberCount", members.Count)
                     .Prop("membersTruncated", shownMembers.Count < members.Count);

                    w.Name("members").BeginArray();
                    foreach (var m in shownMembers)
                    {
                        w.BeginObject()
                         .Prop("kind", KindOf(m))
                         .Prop("signature", m.ToDisplayString(MemberFormat))
                         .Prop("documentation", DocSummary(m))
                         .EndObject();
                    }
                    w.EndArray();
                }

                w.EndObject();
            }
            w.EndArray();

            // --- What the member itself uses -----------------------------------
            var calleesRanked = useCounts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key.Name, StringComparer.OrdinalIgnoreCase)
                                         .Select(kv => kv.Key).ToList();

            // callCount equals the number of entries in calls, since the list is never capped.
            w.Prop("callCount", calleesRanked.Count);
            w.Name("calls").BeginArray();
            // Calls are not capped by max_members_per_type or max_types; every distinct member used is
            // listed.
            foreach (var callee in calleesRanked)
            {
                var at = FirstSourceLocation(callee);
                w.BeginObject()
                 .Prop("kind", KindOf(callee))
                 .Prop("signature", callee.ToDisplayString(SignatureFormat))
                 .Prop("containingType", callee.ContainingType == null ? null : callee.ContainingType.ToDisplayString())
                 .Prop("filePath", at == null ? null : at.Value.Path)
                 .Prop("line", at == null ? null : (int?)(at.Value.StartLinePosition.Line + 1))
                 .Prop("isFromMetadata", at == null)
                 .Prop("documentation", DocSummary(callee))
                 .EndObject();
            }
            w.EndArray();

            // The duration is measured from just after argument validation to just before the JSON
            // is finished.
            w.Prop("durationMs", (int)started.ElapsedMilliseconds);
            return w.EndObject().ToString();
        }

        private static bool IsAnonymousScope(ISymbol symbol)
        {
            // Locals and query range variables are treated as scopes to climb out of, along with
            // lambdas and local functions. Their containing symbol leads toward the named member.
            if (symbol.Kind == SymbolKind.Local || symbol.Kind == SymbolKind.RangeVariable) return true;
            var method = symbol as IMethodSymbol;
            return method != null && (method.MethodKind == MethodKind.AnonymousFunction || method.MethodKind == MethodKind.LocalFunction);
        }

        /// <summary>
        /// Count a symbol.
        /// </summary>
        private static void Bump(Dictionary<ISymbol, int> counts, ISymbol symbol)
        {
            // Null input arrives from Unwrap of a missing type and is ignored.
            if (symbol == null) return;

            // A name that did not resolve is not worth reporting.
            if (symbol.Kind == SymbolKind.ErrorType) return;

            // A missing key starts at 1, and an existing one is incremented. A type seen three
            // times ends with a count of 3.
            counts[symbol] = counts.TryGetValue(symbol, out var n) ? n + 1 : 1;
        }

        private static INamedTypeSymbol Unwrap(INamedTypeSymbol type)
        {
            if (type == null) return null;
            // Only a type with IsGenericType set is replaced by its original definition. Other
            // types are returned as they are.
            return type.IsGenericType ? type.OriginalDefinition : type;
        }

        private static FileLinePositionSpan? FirstSourceLocation(ISymbol symbol)
        {
            // For a partial type this picks the first source location Roslyn lists, and it returns
            // null for symbols from metadata.
            var source = symbol.Locations.FirstOrDefault(l => l.IsInSource);
            return source == null ? (FileLinePositionSpan?)null : source.GetLineSpan();
        }

        private static IEnumerable<ISymbol> VisibleMembers(INamedTypeSymbol type, bool includePrivate)
        {
            foreach (var member in type.GetMembers())
            {
                // Implicitly declared members, and nested types, are excluded from every member
                // list.
                if (member.IsImplicitlyDeclared) continue;
                if (member.Kind == SymbolKind.NamedType) continue;

                if (!includePrivate)
                {
                    // Outside the containing type, private, internal and private protected members
                    // are hidden, while public, protected and protected internal ones remain.
                    switch (member.DeclaredAccessibility)
                    {
                        case Accessibility.Private:
                        case Accessibility.Friend:
                        case Accessibility.ProtectedAndInternal:
                            continue;
                    }
                }

                yield return member;
            }
        }
    }
}
