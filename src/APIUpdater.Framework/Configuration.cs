/*
 * Builds rename rules, each pairing an old documentation comment ID with a new name, by scanning
 * an assembly's public API for [Obsolete] messages that contain "->". The scan creates a
 * CSharpCompilation with no sources, where the target assembly is one reference among many. It
 * then walks that assembly's namespaces and public types recursively. Results are cached in a text
 * file, one rule per line in RenameRule.ToString form, which the constructor parses back on a
 * later run. ComputeConfigurationProvider merges a default provider's rules with those of several
 * assemblies into one list, keeping duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace APIUpdater.Framework.Configuration
{
	public record RenameRule(string OldId, string NewName)
	{
		/// <summary>
		/// Reduces the ID to a bare member name: "M:Engine.Player.Walk(System.Int32)" loses its
		/// parameter list, keeps the last segment after '.' or ':', and drops any generic arity
		/// suffix, giving "Walk".
		/// </summary>
		public string OldName => OldId.Split('(')[0].Split('.', ':').Last().Split('`')[0];

		public override string ToString() => $"{OldId} -> {NewName}";
	}

	public class UpdaterConfiguration
	{
		public List<RenameRule> All { get; } = new List<RenameRule>();
	}

	public class ConfigurationProvider
	{
		public UpdaterConfiguration Configuration { get; } = new UpdaterConfiguration();
	}

	public static class DefaultConfiguration
	{
		public static ConfigurationProvider Provider { get; } = new ConfigurationProvider();
	}

	public class ObsoleteAttributeBasedConfigurationFactory : ConfigurationProvider
	{
		public ObsoleteAttributeBasedConfigurationFactory(string assemblyPath, string cachePathRoot, bool ignoreCache, IEnumerable<string> references, IEnumerable<string> searchPaths)
		{
			var assemblyFile = new FileInfo(assemblyPath);
			// The cache name includes the file size and last write time, so a rebuilt assembly
			// gets a new cache file rather than reusing old rules.
			var cachePath = Path.Combine(cachePathRoot, $"{assemblyFile.Name}_{assemblyFile.Length}_{assemblyFile.LastWriteTimeUtc.Ticks}.rules");
			if (!ignoreCache && File.Exists(cachePath))
			{
				// Each line is split at " -> " to rebuild the rule that ToString wrote below.
				Configuration.All.AddRange(File.ReadLines(cachePath).Select(line => line.Split(" -> ")).Select(parts => new RenameRule(parts[0], parts[1])));
				return;
			}

			var runtimeAssemblies = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator);
			// The scanned assembly is excluded by full path because it is prepended separately
			// below; the other references let its attribute and base types resolve.
			var others = references.Concat(searchPaths.SelectMany(path => Directory.GetFiles(path, "*.dll"))).Concat(runtimeAssemblies)
				.Where(path => Path.GetFullPath(path) != assemblyFile.FullName)
				.Select(path => MetadataReference.CreateFromFile(path));
			var assembly = MetadataReference.CreateFromFile(assemblyPath);
			var compilation = CSharpCompilation.Create("ConfigurationScan", references: others.Prepend(assembly));
			Configuration.All.AddRange(ConfigurationExtensions.RulesIn(((IAssemblySymbol)compilation.GetAssemblyOrModuleSymbol(assembly)).GlobalNamespace));
			if (ignoreCache)
				return;
			Directory.CreateDirectory(cachePathRoot);
			File.WriteAllLines(cachePath, Configuration.All.Select(rule => rule.ToString()));
		}
	}

	public static class ConfigurationExtensions
	{
		public static IEnumerable<RenameRule> RulesIn(INamespaceOrTypeSymbol container)
		{
			// Namespaces are always entered; any other member, and the nested types inside it,
			// counts only when public.
			foreach (var member in container.GetMembers().Where(m => m is INamespaceSymbol || m.DeclaredAccessibility == Accessibility.Public))
			{
				var obsolete = member.GetAttributes().FirstOrDefault(a => a.AttributeClass?.ToDisplayString() == "System.ObsoleteAttribute");
				var message = obsolete?.ConstructorArguments.FirstOrDefault().Value as string;
				if (message?.Contains("->") == true)
					yield return new RenameRule(member.GetDocumentationCommentId(), message.Substring(message.LastIndexOf("->") + 2).Trim());
				if (member is INamespaceOrTypeSymbol inner)
					foreach (var rule in RulesIn(inner))
						yield return rule;
			}
		}

		public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> assemblies, string cachePathRoot, ConfigurationProvider defaultProvider, IEnumerable<string> references)
		{
			var provider = new ConfigurationProvider();
			// Default rules come first, so when CSharpUpdater keys rules by OldId, a later
			// assembly rule with the same ID replaces the default one.
			provider.Configuration.All.AddRange(defaultProvider.Configuration.All);
			foreach (var assembly in assemblies)
				provider.Configuration.All.AddRange(new ObsoleteAttributeBasedConfigurationFactory(assembly, cachePathRoot, false, references, new[] { Path.GetDirectoryName(assembly) }).Configuration.All);
			return provider;
		}
	}
}
