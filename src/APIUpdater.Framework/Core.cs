/*
 * Defines the contract for script updaters: Update takes source files plus compile settings and
 * returns rewritten copies, and the two properties report what happened during the run.
 */
using System.Collections.Generic;
using System.IO;
using APIUpdater.Framework.Util;

namespace APIUpdater.Framework.Core
{
	public interface IScriptUpdater
	{
		IEnumerable<SourceFile> Update(SourceFile[] sources, UpdaterParameters parameters);
		int VisitedSourcesCount { get; }
		bool SkippedUpdatesInSameProject { get; }
	}

	public record SourceFile(string FileName, string Text)
	{
		public static SourceFile For(string path) => new SourceFile(path, File.ReadAllText(path));

		public void WriteToFile(string path) => File.WriteAllText(path, Text);
	}

	/// <summary>
	/// CSharpUpdater reads AssemblyDefinitionSymbols only to check for an "unsafe" key.
	/// </summary>
	public record UpdaterParameters(string OutputAssemblyPath, IEnumerable<string> Defines, IEnumerable<AssemblyReference> References, IDictionary<string, string> AssemblyDefinitionSymbols);
}
