/*
 * Runs the Inno Setup 5 command-line compiler as an MSBuild task. MSBuild's ToolTask asks this
 * class where the executable is, what arguments to pass and which folder to run in. The properties
 * set from the project feed these answers. Only ScriptFile must be set.
 */
using System;
using System.IO;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using Microsoft.Build.Evaluation;

namespace InnoSetup5Task
{
	public class ISCC : ToolTask
	{
		#region プロパティ

		/// <summary>
		/// コンパイルを行うスクリプトファイル。
		/// </summary>
		[Required]
		public string ScriptFile { private get; set; }

		/// <summary>
		/// 出力先ディレクトリ。
		/// </summary>
		public string OutputDir { private get; set; }

		/// <summary>
		/// 出力先ファイル名。
		/// </summary>
		public string OutputBaseFilename { private get; set; }

		/// <summary>
		/// 成功メッセージを出力しない場合は true。
		/// </summary>
		public bool Quiet { private get; set; }

		/// <summary>
		/// ISPP オプション。
		/// </summary>
		public string IsppOptions { private get; set; }

		/// <summary>
		/// 作業ディレクトリ。
		/// </summary>
		public string WorkingDirectory { private get; set; }

		#endregion

		/// <summary>
		/// ISCC.exe コマンドの引数を作成します。
		/// </summary>
		/// <returns>コマンドの引数。</returns>
		protected override string GenerateCommandLineCommands()
		{
			var builder = new CommandLineBuilder();

			if (!string.IsNullOrWhiteSpace(this.IsppOptions))
			{
				// The options are inserted verbatim, unquoted and first, so one string can hold
				// several switches, and any paths inside must be quoted by the caller.
				builder.AppendTextUnquoted(this.IsppOptions);
			}

			// Null values add nothing. For example, OutputDir "out" and Quiet true with ScriptFile
			// "a.iss" give "/Oout /Q a.iss".
			builder.AppendSwitchIfNotNull("/F", this.OutputBaseFilename);
			builder.AppendSwitchIfNotNull("/O", this.OutputDir);

			if (this.Quiet)
			{
				builder.AppendSwitch("/Q");
			}

			// The script path goes last and is quoted if it contains spaces.
			builder.AppendFileNameIfNotNull(this.ScriptFile);

			return builder.ToString();
		}

		/// <summary>
		/// ISCC.exe のフルパスを取得します。
		/// </summary>
		/// <returns>ISCC.exe のパス</returns>
		protected override string GenerateFullPathToTool()
		{
			// Inno Setup 5 のデフォルト
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Inno Setup 5", this.ToolName);

			// When the default install folder lacks the tool, the search order is the project
			// property IS5_HOME, then the environment variable IS5_HOME, then each PATH entry.
			if (!File.Exists(path))
			{
				try
				{
					// The project file is loaded only to read one evaluated property, and it is
					// unloaded from the global collection straight away.
					var project = new Project(this.BuildEngine.ProjectFileOfTaskNode);
					var home = project.GetPropertyValue("IS5_HOME");
					ProjectCollection.GlobalProjectCollection.UnloadProject(project);

					if (string.IsNullOrEmpty(home))
					{
						// 環境変数に存在するかどうか確認する。
						home = Environment.GetEnvironmentVariable("IS5_HOME");
					}

					if (!string.IsNullOrEmpty(home))
					{
						path = Path.Combine(home, this.ToolName);
					}
					else
					{
						// If no PATH entry holds the tool, the bare name is left for the process
						// launch to resolve.
						path = this.ToolName;

						foreach (var dir in Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator))
						{
							var tryPath = Path.Combine(dir, this.ToolName);
							if (File.Exists(tryPath))
							{
								path = tryPath;
								break;
							}
						}
					}
				}
				catch (System.ComponentModel.Win32Exception e)
				{
					// The message tells the user how to point the task at the install folder, and
					// the exception is then passed on.
					this.Log.LogError(this.ToolName + " を検索する際にエラーが発生しました。プロパティ IS5_HOME または環境変数 IS5_HOME に Inno Setup 5 のインストール先フォルダを指定するか、 " + this.ToolName + " のあるフォルダを環境変数 PATH に追加してください。");
					throw e;
				}
			}
			return path;
		}

		/// <summary>
		/// 作業ディレクトリを取得します。
		/// </summary>
		/// <returns>作業ディレクトリ</returns>
		protected override string GetWorkingDirectory()
		{
			// Blank or whitespace-only values fall back to ToolTask's default.
			if (!string.IsNullOrWhiteSpace(this.WorkingDirectory))
			{
				return this.WorkingDirectory;
			}

			return base.GetWorkingDirectory();
		}

		/// <summary>
		/// 標準出力の MessageImportance を取得します。ISCC.exe成功時メッセージ（”Successful compile...”）は Normal になります。
		/// </summary>
		protected override MessageImportance StandardOutputLoggingImportance
		{
			// Normal importance lets the compiler's output appear at normal build verbosity.
			get { return MessageImportance.Normal; }
		}

		/// <summary>
		/// ISCC.exe ファイル名を取得します。
		/// </summary>
		protected override string ToolName
		{
			get { return "ISCC.exe"; }
		}

		/// <summary>
		/// ISCC クラスを初期化します。
		/// </summary>
		public ISCC()
			: base()
		{
			this.ScriptFile = this.OutputBaseFilename = this.OutputDir = null;
			this.Quiet = false;
		}
	}
}
