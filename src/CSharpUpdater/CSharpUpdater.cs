/*
 * Rewrites identifiers in C# sources that resolve to API members marked for renaming. Update
 * parses and compiles all sources together with the given defines and references. It merges the
 * configured rules with [Obsolete] rules declared in the sources themselves. Then, file by file,
 * it resolves each simple name semantically and replaces only its identifier text. Files whose
 * text contains none of the old names are skipped cheaply, and only files with at least one change
 * come back, as copies with the same file name.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater
{
	public class CSharpUpdater : IScriptUpdater, IDisposable
	{
		private readonly ConfigurationProvider configProvider;
		private readonly bool updateSameProject;
		private readonly IAPIUpdaterListener logger;

		public CSharpUpdater(ConfigurationProvider configProvider, bool updateSameProject, IAPIUpdaterListener logger)
		{
			this.configProvider = configProvider;
			this.updateSameProject = updateSameProject;
			this.logger = logger;
		}

		/// <summary>
		/// Counts files that passed the name prefilter; it is never reset, so it accumulates across
		/// Update calls on one instance.
		/// </summary>
		public int VisitedSourcesCount { get; private set; }

		public bool SkippedUpdatesInSameProject { get; private set; }

		public IEnumerable<SourceFile> Update(SourceFile[] sources, UpdaterParameters parameters)
		{
			var parseOptions = new CSharpParseOptions(LanguageVersion.Latest, preprocessorSymbols: parameters.Defines);
			var trees = sources.Select(source => CSharpSyntaxTree.ParseText(source.Text, parseOptions, source.FileName)).ToArray();
			var references = parameters.References.Select(r => MetadataReference.CreateFromFile(r.AssemblyPath, new MetadataReferenceProperties(aliases: r.Aliases?.ToImmutableArray() ?? default)));
			var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: parameters.AssemblyDefinitionSymbols.ContainsKey("unsafe"));
			var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(parameters.OutputAssemblyPath), trees, references, options);

			var ownRules = ConfigurationExtensions.RulesIn(compilation.Assembly.GlobalNamespace).ToList();
			var rules = new Dictionary<string, RenameRule>();
			// Rules are keyed by OldId, so for a duplicate ID the later rule wins, and a project's
			// own rules override configured ones.
			foreach (var rule in configProvider.Configuration.All.Concat(ownRules))
				rules[rule.OldId] = rule;
			var oldNames = rules.Values.Select(rule => rule.OldName).Distinct().ToArray();

			var updated = new List<SourceFile>();
			for (var i = 0; i < sources.Length; i++)
			{
				// This is a plain substring test: "Walker" also matches "Walk", and the semantic
				// check below sorts that out.
				if (!oldNames.Any(sources[i].Text.Contains))
					continue;
				VisitedSourcesCount++;
				var model = compilation.GetSemanticModel(trees[i]);
				var changes = new List<TextChange>();
				// Only parsed syntax is visited, so code in an inactive #if branch is not renamed:
				// with NEW defined, a Walk call under #if !NEW stays as written.
				foreach (var name in trees[i].GetRoot().DescendantNodes().OfType<SimpleNameSyntax>())
				{
					var symbol = model.GetSymbolInfo(name).Symbol?.OriginalDefinition;
					// OriginalDefinition maps a constructed generic member back to its
					// declaration, whose ID the rules use. The name check skips uses through a
					// differently named alias. A missing ID becomes "" because Dictionary rejects
					// null keys.
					if (symbol == null || name.Identifier.ValueText != symbol.Name || !rules.TryGetValue(symbol.GetDocumentationCommentId() ?? "", out var rule))
						continue;
					// Members from a reference that carries extern aliases are left alone; symbols
					// from the compilation's own sources have no metadata reference and pass.
					if (compilation.GetMetadataReference(symbol.ContainingAssembly)?.Properties.Aliases.IsEmpty == false)
						continue;
					if (!updateSameProject && ownRules.Contains(rule))
					{
						logger.Log(LogLevel.Info, $"{trees[i].FilePath}({name.GetLocation().GetLineSpan().StartLinePosition.Line + 1}): {rule} not applied, it is declared in the same project.");
						SkippedUpdatesInSameProject = true;
						continue;
					}
					// Only the identifier token's span is replaced, so receivers, type arguments
					// and surrounding trivia keep their text.
					changes.Add(new TextChange(name.Identifier.Span, rule.NewName));
				}
				if (changes.Count > 0)
					updated.Add(sources[i] with { Text = trees[i].GetText().WithChanges(changes).ToString() });
			}
			return updated;
		}

		public void Dispose()
		{
		}
	}
}
