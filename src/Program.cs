/*
 * Parses a compiler response file, builds an updater configuration from the referenced assemblies
 * whose paths match a regex filter, runs the script updater over the listed sources, and writes
 * each modified source into an output directory. Main reads five positional arguments and times
 * response-file parsing and configuration collection. UpdateLanguage then runs the update and
 * passes the changed files on to be saved and timed. Every outcome maps to an exit code from
 * ReturnValues. A special two-argument form only prints the configuration found in one assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CSharpUpdater;

namespace ScriptUpdater
{
	internal class Program
	{
		/// <summary>
		/// Exit codes returned from Main. For example, ErrorSavingScript evaluates to 129 + 1 + 1 =
		/// 131.
		/// </summary>
		public struct ReturnValues
		{
			public const byte Success = 0;
			public const byte AccessDenied = 2;
			public const byte UpdatesToFilesInSameProjectWereNotApplied = 3;
			public const byte InvalidCommandLineArguments = 129; //128 + 1
			public const byte InternalError = InvalidCommandLineArguments + 1; //csc reserves exit codes > 128
			public const byte ErrorSavingScript = InternalError + 1;
		}

		/// <summary>
		/// Positions of the required positional arguments. The value at index 4 goes to the logger
		/// factory along with the listener name.
		/// </summary>
		private const byte UnityDataPathArgumentIndex = 0;
		private const byte OutputPathArgumentIndex = 1;
		private const byte ConfigurationSourcesFilterArgumentIndex = 2;
		private const byte ResponseFileArgumentIndex = 3;
		private const byte OutputMessageFilePathArgumentIndex = 4;
		private const byte ExpectedArgumentCount = 5;

		/// <summary>
		/// Runs the function and reports its wall-clock duration in whole milliseconds through the
		/// out parameter. If the function throws, the exception propagates and no value is
		/// returned.
		/// </summary>
		private static T Profile<T>(Func<T> toProfile, out long elapsedTime)
		{
			var timer = Stopwatch.StartNew();
			var ret = toProfile();
			timer.Stop();
			elapsedTime = timer.ElapsedMilliseconds;
			return ret;
		}

		internal static int Main(string[] args)
		{
			// Exactly two arguments with this flag bypass the normal run and always exit with
			// Success.
			if (args.Length == 2 && args[0] == "--dump-config")
			{
				DumpConfiguration(args[1]);
				return ReturnValues.Success;
			}

			// More than five arguments are accepted, and any beyond index 4 are ignored.
			if (args.Length < ExpectedArgumentCount)
			{
				Console.Error.WriteLine("Too few arguments provided to ScriptUpdater. Expected 5 (unity editor path, output path, configuration sources regex filter and response file path ) got {0} ({1})", args.Length, string.Join(",", args));
				return ReturnValues.InvalidCommandLineArguments;
			}

			// An exception here, whether from parsing, configuration, updating or saving, is
			// printed and reported as InternalError (130). Per-file save failures are caught
			// inside SaveUpdatedSources and return their own codes.
			try
			{
				var responseFile = Profile(() =>
				{
					// The reader is disposed as soon as the lambda returns, so Parse must finish
					// reading inside it.
					using (var reader = new StreamReader(args[ResponseFileArgumentIndex].Unquote()))
						return CompilerResponseFileParser.Parse(reader);
				}, out var responseFileParseTime);
				var logger = Utils.ConsoleListenerWithLogLevelFromEnvironmentVarFor("Script Updater", args[OutputMessageFilePathArgumentIndex], LogLevel.Info);
				// An invalid filter pattern makes the Regex constructor throw, which falls through
				// to the InternalError handler.
				var configProvider = Profile(() => ConfigurationProviderFor(responseFile, new Regex(args[ConfigurationSourcesFilterArgumentIndex].Unquote(), RegexOptions.Compiled), logger), out var collectConfigTime);
				// The updater stays alive until saving and timing output have finished, because
				// UpdateLanguage does both before returning.
				using (var updater = new CSharpUpdater.CSharpUpdater(configProvider, false, logger))
				{
					return UpdateLanguage(updater, responseFile, args[UnityDataPathArgumentIndex].Unquote(), args[OutputPathArgumentIndex].Unquote(), responseFileParseTime, collectConfigTime);
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine($"{Environment.NewLine}{e}");
				return ReturnValues.InternalError;
			}
		}

		private static void DumpConfiguration(string assemblyPath)
		{
			var configProvider = new ObsoleteAttributeBasedConfigurationFactory(assemblyPath, Utils.GetCachePathRoot(), true, Array.Empty<string>(), Array.Empty<string>());
			var prevColor = Console.ForegroundColor;
			Console.ForegroundColor = ConsoleColor.Yellow;
			foreach (var config in configProvider.Configuration.All)
				Console.WriteLine(config);
			Console.ForegroundColor = prevColor;
		}

		/// <summary>
		/// The filtered sequence is lazy, so it re-runs the regex each time it is enumerated: by
		/// the alias check, by the debug log and by ComputeConfigurationProvider.
		/// </summary>
		private static ConfigurationProvider ConfigurationProviderFor(CompilerResponseFile responseFile, Regex configSourceFilter, IAPIUpdaterListener logger)
		{
			var assemblyReferences = responseFile.References.Select(r => r.AssemblyPath).ToArray();
			var assembliesWithPotentialUpdaterConfigurations = assemblyReferences.Where(assemblyPath => configSourceFilter.IsMatch(assemblyPath));
			// When Aliases is null, the lifted comparison yields false, so references without
			// aliases are left out.
			var assembliesWithPotentialUpdaterConfigurationsAndAliases = from @ref in responseFile.References
				where @ref.Aliases?.Count > 0 && assembliesWithPotentialUpdaterConfigurations.Any(a => @ref.AssemblyPath == a)
				select @ref;
			if (assembliesWithPotentialUpdaterConfigurationsAndAliases.Any())
			{
				// Builds one tab-indented line per aliased reference. For example, aliases "A" and
				// "B" on x.dll give "\tA,B : x.dll".
				var aliasesMessage = assembliesWithPotentialUpdaterConfigurationsAndAliases.Aggregate(Environment.NewLine,
					(acc, curr) => $"{acc}\t{string.Join(",", curr.Aliases)} : {curr.AssemblyPath}{Environment.NewLine}");
				logger.Log(LogLevel.Warning, $"ApiUpdater configurations defined in the following assembly(ies) with aliases will not be applied:{aliasesMessage}");
			}

			LogSourcesOfUpdates(logger, assemblyReferences, assembliesWithPotentialUpdaterConfigurations, configSourceFilter.ToString());
			return assembliesWithPotentialUpdaterConfigurations.ComputeConfigurationProvider(Utils.GetCachePathRoot(), DefaultConfiguration.Provider, assemblyReferences);
		}

		private static void LogSourcesOfUpdates(IAPIUpdaterListener logger, IEnumerable<string> allAssemblies, IEnumerable<string> assembliesWithPotentialUpdaterConfigurations, string filter)
		{
			// Skips computing the set difference when debug output would be discarded. Except also
			// collapses duplicate paths.
			if (!logger.WillLog(LogLevel.Debug))
				return;
			var assemblyReferencesNotConsidered = allAssemblies.Except(assembliesWithPotentialUpdaterConfigurations);
			logger.Log(LogLevel.Debug, $"The following assemblies were not considered when looking for ApiUpdater configurations (does not match filter `{filter}`):{Environment.NewLine}\t{string.Join(Environment.NewLine + "\t", assemblyReferencesNotConsidered)}");
		}

		private static int UpdateLanguage(IScriptUpdater updater, CompilerResponseFile responseFile, string unityDataPath, string outputPath, long responseFileParseTime, long collectConfigTime)
		{
			var stopwatch = new Stopwatch();
			stopwatch.Start();

			// The only symbol passed to the updater is "unsafe", set to "+" when the response file
			// enables unsafe code.
			var assemblyDefinitionSymbols = new Dictionary<string, string>();
			if (responseFile.Unsafe)
				assemblyDefinitionSymbols["unsafe"] = "+";

			// The returned sequence holds only the modified files, which is why its count is later
			// reported as "modified". The timing covers the update only, not the saving.
			var output = updater.Update(responseFile.SourceFiles.Select(SourceFile.For).ToArray(), new UpdaterParameters(responseFile.OutputAssemblyPath, responseFile.Defines, responseFile.References, assemblyDefinitionSymbols));
			stopwatch.Stop();

			var result = SaveUpdatedSourcesAndReportTiming(output, outputPath, responseFile.OutputAssemblyPath, stopwatch.ElapsedMilliseconds, responseFileParseTime, collectConfigTime, updater.VisitedSourcesCount, responseFile.SourceFiles.Count());
			// The skipped-updates code is reported only after a successful save, so save errors
			// take precedence over it.
			if (result == ReturnValues.Success && updater.SkippedUpdatesInSameProject)
				return ReturnValues.UpdatesToFilesInSameProjectWereNotApplied;

			return result;
		}

		/// <summary>
		/// Saving is timed on its own, and the timings are printed even when the save fails.
		/// </summary>
		private static int SaveUpdatedSourcesAndReportTiming(IEnumerable<SourceFile> files, string outputPath, string containingAssemblyPath, long timeToUpdate, long responseFileParseTime, long collectConfigTime, int visitedCount, int totalFileCount)
		{
			var stopwatch = new Stopwatch();
			stopwatch.Start();
			var result = SaveUpdatedSources(files, outputPath);
			stopwatch.Stop();
			LogTimings(containingAssemblyPath, timeToUpdate, stopwatch.ElapsedMilliseconds, responseFileParseTime, collectConfigTime, files, visitedCount, totalFileCount);

			return result;
		}

		private static void LogTimings(string containingAssemblyPath, long timeToUpdate, long timeToSave, long responseFileParseTime, long collectConfigTime, IEnumerable<SourceFile> output, int visitedCount, int totalFileCount)
		{
			var updatedFilesCount = output.Count();
			// The plural suffix follows the total file count, not the modified count.
			var filePlural = totalFileCount > 1 ? "s" : "";
			// The total sums the four phases. For example, 5ms parse + 10ms collect + 100ms update
			// + 20ms save prints 135ms.
			Console.WriteLine($"[ApiUpdater] Total time: {timeToUpdate + timeToSave + responseFileParseTime + collectConfigTime}ms, Parse response file: {responseFileParseTime}ms, Collect updater configs: {collectConfigTime}ms, Update: {timeToUpdate}ms, Save: {timeToSave}ms File{filePlural}: {updatedFilesCount} modified / {visitedCount} visited / {totalFileCount} total ({containingAssemblyPath}).");
		}

		private static int SaveUpdatedSources(IEnumerable<SourceFile> output, string outputPath)
		{
			// With no modified files nothing is written, not even updates.txt.
			if (!output.Any())
				return ReturnValues.Success;

			var filesUpdated = new List<(string updatedFile, string originalFile)>();
			foreach (var sourceFile in output)
			{
				// Prefixing with the absolute hash of the full path keeps same-named files from
				// different directories apart. For example, "a/Foo.cs" becomes "<hash>_Foo.cs".
				var modifiedFileName = $"{Math.Abs(sourceFile.FileName.GetHashCode())}_{Path.GetFileName(sourceFile.FileName)}";
				var modifiedFilePath = Path.Combine(outputPath, modifiedFileName);

				try
				{
					sourceFile.WriteToFile(modifiedFilePath);
					filesUpdated.Add((modifiedFilePath, sourceFile.FileName));
				}
				catch (UnauthorizedAccessException exception)
				{
					Console.Error.WriteLine("Unable to save updated script: {0}", exception.Message);
					return ReturnValues.AccessDenied;
				}
				catch (Exception exception)
				{
					Console.Error.WriteLine("Error saving updated script: {0}", exception.Message);
					return ReturnValues.ErrorSavingScript;
				}
			}

			// Each line of updates.txt maps an output file back to its source as "updatedPath =>
			// originalPath".
			var pathUpdatesFile = Path.Combine(outputPath, "updates.txt");
			try
			{
				File.WriteAllText(pathUpdatesFile, string.Join(Environment.NewLine, filesUpdated.Select(u => u.updatedFile + " => " + u.originalFile)));
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Error saving " + pathUpdatesFile + ": " + e.Message);
				return ReturnValues.ErrorSavingScript;
			}

			return ReturnValues.Success;
		}
	}
}
