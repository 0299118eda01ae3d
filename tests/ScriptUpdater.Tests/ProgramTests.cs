/*
 * Drives Program.Main end to end from a temporary folder. Update writes a script and a response
 * file that reference the core library, System.Runtime and the Engine assembly, with NEW defined.
 * The tests then check the exit code, the messages file and whether an updates file was written.
 * Other tests exercise the response file parser, the log level variable, the rule dump and the
 * rule cache directly. Each test gets its own folder because xUnit creates a new class instance
 * per test.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Xunit;

namespace ScriptUpdater.Tests
{
	public class ProgramTests
	{
		private static readonly string EnginePath = typeof(Engine.Player).Assembly.Location;
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;

		private string Messages => File.ReadAllText(Path.Combine(folder, "messages.txt"));

		private bool UpdatesWritten => File.Exists(Path.Combine(folder, "updates.txt"));

		private int Update(string source, string engineReference = null, string outputPath = null)
		{
			var script = Path.Combine(folder, "Script.cs");
			var responseFile = Path.Combine(folder, "test.rsp");
			var coreLibrary = typeof(object).Assembly.Location;
			File.WriteAllText(script, source);
			// The core library path is quoted to exercise quote handling; engineReference replaces
			// the default Engine reference, for example with an aliased one.
			File.WriteAllLines(responseFile, new[] { $"-r:\"{coreLibrary}\"", "-r:" + Path.Combine(Path.GetDirectoryName(coreLibrary), "System.Runtime.dll"), engineReference ?? "-r:" + EnginePath, "-define:NEW", "-out:Test.dll", script });
			return Program.Main(new[] { "data", outputPath ?? folder, "Engine\\.dll$", $"\"{responseFile}\"", Path.Combine(folder, "messages.txt") });
		}

		[Fact]
		public void ResponseFileRules()
		{
			// Covers quoted values containing spaces, aliases before '=', both define separators,
			// an ignored -nowarn, and a source path that starts with '/'.
			var responseFile = CompilerResponseFileParser.Parse(new StringReader("-r:a.dll -reference:\"E,F=/x y/b.dll\"\n-define:A;B -d:C,D -out:\"o u t.dll\" -nowarn:1 -unsafe \"my script.cs\" /s/b.cs"));
			Assert.Equal(new[] { "a.dll", "/x y/b.dll" }, responseFile.References.Select(r => r.AssemblyPath));
			Assert.Null(responseFile.References[0].Aliases);
			Assert.Equal(new[] { "E", "F" }, responseFile.References[1].Aliases);
			Assert.Equal(new[] { "A", "B", "C", "D" }, responseFile.Defines);
			Assert.Equal("o u t.dll", responseFile.OutputAssemblyPath);
			Assert.True(responseFile.Unsafe);
			Assert.Equal(new[] { "my script.cs", "/s/b.cs" }, responseFile.SourceFiles);
		}

		[Fact]
		public void ArgumentAndResponseFileErrors()
		{
			// The expected exit codes are 129 for too few arguments and 130 when the response file
			// does not exist.
			Assert.Equal(129, Program.Main(new[] { "data", folder }));
			Assert.Equal(130, Program.Main(new[] { "data", folder, "Engine", Path.Combine(folder, "missing.rsp"), "messages.txt" }));
		}

		[Fact]
		public void LogLevelFromEnvironmentVariable()
		{
			// Lowercase "debug" checks case-insensitive parsing; the finally block clears the
			// variable so later tests run at the default level.
			Environment.SetEnvironmentVariable("APIUPDATER_LOG_LEVEL", "debug");
			try
			{
				Assert.Equal(0, Update("class S { }"));
				Assert.Contains("[Script Updater] Debug: The following assemblies were not considered", Messages);
				Assert.False(UpdatesWritten);
			}
			finally
			{
				Environment.SetEnvironmentVariable("APIUPDATER_LOG_LEVEL", null);
			}
			// With the variable cleared, the Info default applies and Debug is filtered out.
			Assert.False(Utils.ConsoleListenerWithLogLevelFromEnvironmentVarFor("Test", "messages.txt", LogLevel.Info).WillLog(LogLevel.Debug));
		}

		[Fact]
		public void DumpConfigPrintsTheStandInRules()
		{
			var stdout = Console.Out;
			var output = new StringWriter();
			// Console output is captured and then restored before the assertion, so a failing
			// assert does not leave it redirected.
			Console.SetOut(output);
			Assert.Equal(0, Program.Main(new[] { "--dump-config", EnginePath }));
			Console.SetOut(stdout);
			// Each expected line is a documentation ID plus the name after "->" in that member's
			// Obsolete message.
			Assert.Equal(new[] { "M:Engine.Player.Walk(System.Int32) -> Move", "P:Engine.Player.OldSpeed -> Speed", "T:Engine.Entity -> Actor" }, output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void RulesAreReadFromTheCacheWhileTheAssemblyIsUnchanged()
		{
			new ObsoleteAttributeBasedConfigurationFactory(EnginePath, folder, false, new string[0], new string[0]);
			// Overwrites the cache file just written with a rule the assembly does not contain.
			// The second factory returning it proves the cache was read instead of a rescan, since
			// the name, size and timestamp are unchanged.
			File.WriteAllText(Directory.GetFiles(folder, "Engine.dll*").Single(), "T:Engine.Player -> Hero");
			Assert.Equal("T:Engine.Player -> Hero", new ObsoleteAttributeBasedConfigurationFactory(EnginePath, folder, false, new string[0], new string[0]).Configuration.All.Single().ToString());
		}

		[Fact]
		public void UpdateRunRenamesTheOldApi()
		{
			var source = "using Engine;\nclass S\n{\n\tEntity Run(Player p)\n\t{\n\t\tp.Walk(1);\n\t\tp.OldSpeed = 2;\n#if !NEW\n\t\tp.Walk(2);\n#endif\n\t\treturn new Entity();\n\t}\n}\n";
			Assert.Equal(0, Update(source));
			var copy = Directory.GetFiles(folder, "*_Script.cs").Single();
			// Walk(2) sits under #if !NEW and keeps its old name because NEW is defined; every
			// other old name is renamed in the copy.
			Assert.Equal(source.Replace("Entity", "Actor").Replace("Walk(1)", "Move(1)").Replace("OldSpeed", "Speed"), File.ReadAllText(copy));
			// updates.txt maps the rewritten copy to the original script path.
			Assert.Equal($"{copy} => {Path.Combine(folder, "Script.cs")}", File.ReadAllText(Path.Combine(folder, "updates.txt")));
			// Opening with FileShare.None throws if the response file is still held open.
			File.Open(Path.Combine(folder, "test.rsp"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
		}

		[Fact]
		public void RulesDeclaredInTheSameProjectAreNotApplied()
		{
			// Exit code 3 is expected when a rule declared in the script's own project is skipped;
			// an Info message is logged and nothing is written.
			Assert.Equal(3, Update("public class S\n{\n\t[System.Obsolete(\"-> New\")] public static void Old() { }\n\tpublic static void New() { }\n\tvoid Run() => Old();\n}"));
			Assert.Contains("Info: ", Messages);
			Assert.False(UpdatesWritten);
		}

		[Fact]
		public void AliasedReferenceIsLeftAlone()
		{
			// The Engine reference carries alias E, so the Walk call is not renamed and the run
			// still exits with 0.
			Assert.Equal(0, Update("extern alias E;\nclass S\n{\n\tvoid Run(E::Engine.Player p) => p.Walk(1);\n}", $"-r:E={EnginePath}"));
			Assert.Contains("with aliases will not be applied", Messages);
			Assert.False(UpdatesWritten);
		}

		[Fact]
		public void SavingIntoAFileExits131()
		{
			var file = Path.Combine(folder, "file");
			File.WriteAllText(file, "");
			// The output path names an existing file rather than a folder, which is expected to
			// yield 131.
			Assert.Equal(131, Update("class S { void Run(Engine.Player p) => p.Walk(1); }", null, file));
		}
	}
}
