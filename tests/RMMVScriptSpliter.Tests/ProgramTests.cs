/*
 * Runs the built splitter as a child process inside a temporary fake game folder and checks the
 * files it leaves behind. MakeGame builds the folder: index.html, a library file, the six core
 * scripts, plugins.js and main.js. Run feeds the process keystrokes through a pseudo-terminal and
 * returns its console output. Snapshot and Read turn the folder into strings so results can be
 * compared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RMMVScriptSpliter.Tests
{
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Every script gets the same content, so a file can only be told apart by its folder name.
		/// </summary>
		private static string[] Scripts = { "rpg_core", "rpg_managers", "rpg_objects", "rpg_scenes", "rpg_sprites", "rpg_windows" };
		private const string Index = "<html>\n\t<body>\n\t\t<script src=\"js/main.js\"></script>\n\t</body>\n</html>\n";
		private const string Header = "//==========\n// rpg.js\n//==========\n\n";
		private const string NamedSection = "//----------\n// Game_Temp\nvar a;\n\n";
		private const string ClassSection = "//----------\n/**\n * @class Game_Map\n */\nvar b;\n";
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own empty directory,
		/// and Dispose deletes it.
		/// </summary>
		private string dir = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		private void MakeGame(string stray = "")
		{
			Directory.CreateDirectory(Path.Combine(dir, "js", "libs"));
			File.WriteAllText(Path.Combine(dir, "index.html"), Index);
			File.WriteAllText(Path.Combine(dir, "js", "libs", "pixi.js"), "pixi");
			foreach (var script in Scripts)
			{
				// The stray text goes between the header and the first section, so it belongs to
				// no section.
				File.WriteAllText(Path.Combine(dir, "js", script + ".js"), Header + stray + NamedSection + ClassSection);
			}
			File.WriteAllText(Path.Combine(dir, "js", "plugins.js"), "plugins");
			File.WriteAllText(Path.Combine(dir, "js", "main.js"), "main");
		}

		private string Run(string keys)
		{
			var dll = Path.Combine(AppContext.BaseDirectory, "RMMVScriptSpliter.dll");
			// The util-linux script command runs the program under a pseudo-terminal and writes
			// its session log to /dev/null; the keys are sent through stdin.
			var info = new ProcessStartInfo("script") { ArgumentList = { "-qec", "dotnet \"" + dll + "\"", "/dev/null" }, WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
			using var process = Process.Start(info);
			process.StandardInput.Write(keys);
			// Closing stdin ends the input once the given keys have been sent.
			process.StandardInput.Close();
			// Output is read to the end before WaitForExit, so a full pipe cannot block the child.
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		private string Snapshot()
		{
			// Entries are sorted, so the order of the listing does not matter; directories get
			// empty content.
			return string.Join("\n", Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Order().Select(f => f + ":" + (File.Exists(f) ? File.ReadAllText(f) : "")));
		}

		private string Read(params string[] path)
		{
			return File.ReadAllText(Path.Combine(dir, Path.Combine(path)));
		}

		[Fact]
		public void SplitsCoreScriptsAndRewritesIndex()
		{
			MakeGame();
			Run("x");
			Assert.Equal(Index, Read("index.html.bak"));
			Assert.Equal("main", Read("js.bak", "main.js.bak"));
			Assert.Equal("main", Read("js", "main.js"));
			Assert.Equal("plugins", Read("js.bak", "plugins.js.bak"));
			Assert.Equal("plugins", Read("js", "plugins.js"));
			// The expected order is pixi first, then the two section files of each core script in
			// section order, then plugins.js and main.js.
			var expected = new[] { "js/libs/pixi.js" }.Concat(Scripts.SelectMany(s => new[] { "js/" + s + "/Game_Temp.js", "js/" + s + "/Game_Map.js" })).Concat(new[] { "js/plugins.js", "js/main.js" });
			foreach (var script in Scripts)
			{
				Assert.Equal(Header + NamedSection + ClassSection, Read("js.bak", script + ".js.bak"));
				Assert.False(File.Exists(Path.Combine(dir, "js", script + ".js")));
				Assert.Equal(NamedSection, Read("js", script, "Game_Temp.js"));
				Assert.Equal(ClassSection, Read("js", script, "Game_Map.js"));
			}
			var body = Read("index.html").Split("<body><!--Processed-->")[1];
			Assert.Equal(expected, Regex.Matches(body, "src=\"(.*?)\"").Select(m => m.Groups[1].Value));
			Assert.EndsWith("\"></script>\n\t</body>\n</html>\n", body);
		}

		[Fact]
		public void RollsBackWithR()
		{
			MakeGame();
			var before = Snapshot();
			Run("x");
			Assert.Contains("还原完成", Run("rx"));
			Assert.Equal(before, Snapshot());
		}

		[Fact]
		public void ChangesNothingOnOtherKeyOrOutsideGameFolder()
		{
			Assert.Contains("请将该程序放置到项目目录下", Run("x"));
			Assert.Empty(Directory.GetFileSystemEntries(dir));
			MakeGame();
			Run("x");
			var split = Snapshot();
			Assert.Contains("按R还原", Run("q"));
			Assert.Equal(split, Snapshot());
		}

		[Fact]
		public void StopsWhenTextFallsOutsideSections()
		{
			// The stray line makes the first script, rpg_core, fail.
			MakeGame("var stray;\n");
			Assert.Contains("something has been lost when processing file 'rpg_core'", Run("x"));
		}
	}
}
