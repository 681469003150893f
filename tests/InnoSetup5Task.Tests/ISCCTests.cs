/*
 * Runs the ISCC MSBuild task end to end: each test writes a one-line script and a project into its
 * own temp folder, runs dotnet msbuild as a child process, then checks the exit code, the log and
 * the files produced. The compiler is the stub under stubs, found through a project property, the
 * IS5_HOME variable or PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace InnoSetup5Task.Tests
{
	/// <summary>
	/// ISCC タスクを dotnet msbuild で実行するテスト。ISCC.exe は stubs/ISCC.exe を使います。
	/// </summary>
	public class ISCCTests
	{
		private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

		/// <summary>
		/// xUnit makes a new instance per test, so each test gets its own folder.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory().FullName;

		/// <summary>
		/// ISCC タスクを呼ぶプロジェクトを書いて dotnet msbuild で実行します。ISCC.exe は via（property、IS5_HOME または PATH）で見つけさせます。
		/// </summary>
		private (int ExitCode, string Log) Build(string via, string attributes = "", string script = "setup.iss")
		{
			File.WriteAllText(Path.Combine(this.dir, "setup.iss"), "[Setup]\n");
			File.WriteAllText(Path.Combine(this.dir, "setup.proj"), $@"<Project DefaultTargets=""Setup"">
  <UsingTask TaskName=""InnoSetup5Task.ISCC"" AssemblyFile=""{Path.Combine(AppContext.BaseDirectory, "InnoSetup5Task.dll")}"" />
  <PropertyGroup>{(via == "property" ? $"<IS5_HOME>{Stubs}</IS5_HOME>" : "")}</PropertyGroup>
  <Target Name=""Setup""><ISCC ScriptFile=""{Path.Combine(this.dir, script)}"" {attributes} /></Target>
</Project>");
			// -v:n puts the task's command line in the log; -nr:false stops reused MSBuild nodes
			// keeping the task assembly loaded.
			var start = new ProcessStartInfo("dotnet", "msbuild setup.proj -v:n -nr:false") { WorkingDirectory = this.dir, RedirectStandardOutput = true };
			// Drops any inherited IS5_HOME so only the route named by via can find the stub.
			start.Environment.Remove("IS5_HOME");
			if (via == "IS5_HOME")
			{
				start.Environment["IS5_HOME"] = Stubs;
			}
			if (via == "PATH")
			{
				start.Environment["PATH"] = Stubs + Path.PathSeparator + start.Environment["PATH"];
			}
			using var process = Process.Start(start);
			// Reading output before WaitForExit keeps a full pipe from blocking the child.
			var log = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, log);
		}

		[Fact]
		public void CompilesScriptWithEveryParameter()
		{
			var work = Directory.CreateDirectory(Path.Combine(this.dir, "work")).FullName;
			var (exitCode, log) = this.Build("property",
				$@"OutputDir=""out"" OutputBaseFilename=""mysetup"" Quiet=""true"" IsppOptions=""/DAppVersion=1.0"" WorkingDirectory=""{work}""");

			Assert.True(exitCode == 0, log);
			Assert.Contains($"{Stubs}/ISCC.exe /DAppVersion=1.0 /Fmysetup /Oout /Q {this.dir}/setup.iss", log);
			Assert.True(File.Exists(Path.Combine(work, "out", "mysetup.exe")), log);
		}

		[Fact]
		public void MissingScriptFileFailsTheBuild()
		{
			// setup.iss is still written, but the project points at missing.iss.
			var (exitCode, log) = this.Build("property", script: "missing.iss");

			Assert.NotEqual(0, exitCode);
			Assert.Contains("error", log);
		}

		[Theory]
		[InlineData("IS5_HOME")]
		[InlineData("PATH")]
		public void FindsCompilerThroughIs5HomeVariableOrPath(string via)
		{
			var (exitCode, log) = this.Build(via);

			Assert.True(exitCode == 0, log);
			// With no OutputDir or OutputBaseFilename, output lands in Output/setup.exe.
			Assert.True(File.Exists(Path.Combine(this.dir, "Output", "setup.exe")), log);
		}
	}
}
