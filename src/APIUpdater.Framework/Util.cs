/*
 * Holds helpers for logging setup and the temp cache folder, plus a parser for compiler response
 * files. Words splits the text into tokens and honors double quotes. Parse then sorts each token
 * into references, defines, the output path, the unsafe flag or source files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Util
{
	public static class Utils
	{
		/// <summary>
		/// Strips one pair of surrounding quotes, so a quoted "a b" becomes a b; a string made of a
		/// single quote character is left as it is.
		/// </summary>
		public static string Unquote(this string value) => value.Length > 1 && value[0] == '"' && value[^1] == '"' ? value[1..^1] : value;

		public static IAPIUpdaterListener ConsoleListenerWithLogLevelFromEnvironmentVarFor(string name, string messageFilePath, LogLevel defaultLevel)
		{
			// Parsing ignores case, so "debug" works; an unset or unrecognized value falls back to
			// defaultLevel.
			var level = Enum.TryParse(Environment.GetEnvironmentVariable("APIUPDATER_LOG_LEVEL"), true, out LogLevel fromVariable) ? fromVariable : defaultLevel;
			return new ConsoleListener(name, messageFilePath, level);
		}

		public static string GetCachePathRoot() => Path.Combine(Path.GetTempPath(), "APIUpdater");
	}

	public record AssemblyReference(string AssemblyPath, List<string> Aliases);

	public class CompilerResponseFile
	{
		public List<AssemblyReference> References { get; } = new List<AssemblyReference>();
		public List<string> Defines { get; } = new List<string>();
		public List<string> SourceFiles { get; } = new List<string>();
		public string OutputAssemblyPath { get; set; }
		public bool Unsafe { get; set; }
	}

	public static class CompilerResponseFileParser
	{
		public static CompilerResponseFile Parse(TextReader reader)
		{
			var responseFile = new CompilerResponseFile();
			foreach (var word in Words(reader.ReadToEnd()))
			{
				if (!word.StartsWith("-"))
				{
					responseFile.SourceFiles.Add(word);
					continue;
				}
				// The option name ends at the first colon, so a value such as a Windows path keeps
				// its own colons; options not matched below, like -nowarn, are ignored.
				var colon = word.IndexOf(':');
				var value = colon < 0 ? "" : word.Substring(colon + 1);
				switch (colon < 0 ? word : word.Substring(0, colon))
				{
					case "-r":
					case "-reference":
						var equals = value.IndexOf('=');
						// Aliases come before '=': "E,F=/x y/b.dll" gives the path "/x y/b.dll"
						// with aliases E and F; without '=', Aliases stays null.
						responseFile.References.Add(equals < 0 ? new AssemblyReference(value, null) : new AssemblyReference(value.Substring(equals + 1), value.Substring(0, equals).Split(',').ToList()));
						break;
					case "-define":
					case "-d":
						responseFile.Defines.AddRange(value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
						break;
					case "-out":
						responseFile.OutputAssemblyPath = value;
						break;
					case "-unsafe":
					case "-unsafe+":
						responseFile.Unsafe = true;
						break;
				}
			}
			return responseFile;
		}

		private static IEnumerable<string> Words(string text)
		{
			var word = new StringBuilder();
			var quoted = false;
			// The appended space flushes the final word. Quote characters toggle quoting and are
			// dropped, so whitespace inside quotes stays part of the word.
			foreach (var c in text + " ")
			{
				if (c == '"')
					quoted = !quoted;
				else if (quoted || !char.IsWhiteSpace(c))
					word.Append(c);
				else if (word.Length > 0)
				{
					yield return word.ToString();
					word.Clear();
				}
			}
		}
	}
}
