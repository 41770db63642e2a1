/*
 * Moves the top-level .js files in the js folder into js.bak and copies index.html, then cuts each
 * listed script into one file per section under a subfolder, copies two files back unchanged, and
 * rewrites the index body to load every file in order. Backup must run first because splitting and
 * copying read from js.bak. The shared files list records the load order, and start tracks how far
 * the current file has been matched. Rollback undoes all of this.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RMMVScriptSpliter
{
	class Program
	{
		/// <summary>
		/// Matches a comment block framed by two lines of ten or more '=' characters, with the name
		/// between them.
		/// </summary>
		private static Regex FileHeaderPattern = new Regex(@"\s*//\s*={10,}\s*//\s*(?<name>.*?)\s*//\s*={10,}\s*", RegexOptions.Compiled);
		private static Regex SectionPattern = new Regex(@"//\s*-{10,}\s*(//\s*(?<name>.*?)|/\*[^/]*?@class\s*(?<name>\w+)[^/]*\*/)[\r\n][\s\S]*?(?:(?=//\s*-{10,})|$\s*)", RegexOptions.Compiled);
		/// <summary>
		/// Matches everything between the opening body tag and the whitespace before the closing
		/// tag, so the closing tag's indentation survives.
		/// </summary>
		private static Regex IndexBodyPattern = new Regex(@"(?<=<body[^>]*>)[\s\S]*?(?=\s+</body>)", RegexOptions.Compiled);
		private static string JsDir = "js";
		private static string JsDirBackup = "js.bak";
		private static string JsExt = ".js";
		private static string JsBackupExt = ".js.bak";
		private static string IndexFile = "index.html";
		private static string IndexBackup = "index.html.bak";
		private static string[] LibDirs = { "libs" };
		private static string[] FilesToKeep = { "plugins", "main" };
		private static string[] FilesToProcess = { "rpg_core", "rpg_managers", "rpg_objects", "rpg_scenes", "rpg_sprites", "rpg_windows" };
		/// <summary>
		/// Script paths in load order: libs first, then the split sections, then the kept files.
		/// </summary>
		private static List<string> files = new List<string>();

		/// <summary>
		/// The offset where the next header or section match must begin. It is reset for each file.
		/// </summary>
		private static int start;

		static void Main(string[] args)
		{
			try
			{
				if (!File.Exists(IndexFile) || !Directory.Exists(JsDir))
				{
					Console.WriteLine("请将该程序放置到项目目录下");
					Console.WriteLine("按任意键退出...");
					Console.ReadKey();
					return;
				}

				// A leftover backup marks an earlier run. Only R restores it; any other key exits
				// without changes.
				if (Directory.Exists(JsDirBackup) || File.Exists(IndexBackup))
				{
					Console.WriteLine("该目录已经经过处理，不用再次处理。");
					Console.WriteLine("按R还原，其他任意键退出...");
					if (Console.ReadKey().Key == ConsoleKey.R)
					{
						Rollback();
					}
					return;
				}
				
				Backup();

				foreach (var dir in LibDirs)
				{
					files.AddRange(Directory.GetFiles(Path.Combine(JsDir, dir)));	
				}

				foreach (var file in FilesToProcess)
				{
					files.AddRange(SplitFile(file));
				}

				foreach (var file in FilesToKeep)
				{
					Keep(file);
				}

				GenerateIndexFile();

				Console.WriteLine("处理完成，按任意键退出...");
				Console.ReadKey();
				Console.WriteLine();
			}
			catch (Exception ex)
			{
				Console.WriteLine("处理时出错。有问题请联系作者并附上错误内容，错误内容:");
				Console.WriteLine(ex.Message);
				Console.WriteLine("按任意键退出...");
				Console.ReadKey();
				Console.WriteLine();
			}
		}
	
		private static string BackupPath(string s)
		{
			return Path.Combine(JsDirBackup, s + JsBackupExt);
		}

		private static string ScriptPath(string s)
		{
			return Path.Combine(JsDir, s + JsExt);
		}

		private static void Keep(string file)
		{
			var dest = ScriptPath(file);
			File.Copy(BackupPath(file), dest);
			files.Add(dest);
		}
		
		/// <summary>
		/// Requires each match to start exactly where the previous one ended, so matches cover the
		/// text without gaps. For example, a 120-character header moves start to 120, and the first
		/// section must then begin at 120.
		/// </summary>
		private static void assert(string file, Match m)
		{
			if (m.Index != start)
			{
				throw new Exception("something has been lost when processing file '" + file + "' before match: \n" + m.Value.Substring(0, Math.Min(100, m.Value.Length)));
			}
			start += m.Length;
		}

		private static IEnumerable<string> SplitFile(string filename)
		{
			var content = File.ReadAllText(BackupPath(filename));

			start = 0;
			var header = FileHeaderPattern.Match(content);
			assert(filename, header);

			var sections = SectionPattern.Matches(content);
			var newFiles = new LinkedList<string>();
			foreach (Match section in sections)
			{
				var name = section.Groups["name"].Value;
				var sectionContent = section.Value;

				if (!Directory.Exists(Path.Combine(JsDir, filename)))
				{
					Directory.CreateDirectory(Path.Combine(JsDir, filename));
				}
				// The section name becomes the file name, so a section named Bitmap in rpg_core is
				// written to js/rpg_core/Bitmap.js.
				var newFile = ScriptPath(Path.Combine(filename, name));
				newFiles.AddLast(newFile);
				File.WriteAllText(newFile, sectionContent);
				assert(filename, section);
			}

			// Text after the last section would otherwise be dropped silently.
			if (start != content.Length)
			{
				throw new Exception("something has been lost at the end of file: " + filename);
			}

			return newFiles;
		}

		private static void GenerateIndexFile()
		{
			var content = File.ReadAllText(IndexBackup);

			// Replaces the body with a marker comment and one script tag per recorded file, joined
			// by CRLF.
			content = IndexBodyPattern.Replace(content, m => {
				return "<!--Processed-->\r\n" + string.Join("\r\n", 
					files.Select(f => string.Format("\t\t<script type=\"text/javascript\" src=\"{0}\"></script>", f))
				);
			});

			File.WriteAllText(IndexFile, content);
		}

		private static void Backup()
		{
			Console.WriteLine("创建备份...");
			Directory.CreateDirectory(JsDirBackup);
			var files = Directory.GetFiles(JsDir, "*" + JsExt);
			if (files != null)
			{
				foreach (var file in files)
				{
					// Replace swaps every "js" in the path, so js\rpg_core.js becomes
					// js.bak\rpg_core.js.bak. This is how backups get the extension BackupPath
					// expects.
					File.Move(file, file.Replace(JsDir, JsDirBackup));
				}
			}
			File.Copy(IndexFile, IndexBackup);
		}

		private static void Rollback()
		{
			Console.WriteLine();
			Console.WriteLine("开始还原");
			// Generated top-level copies and split folders are removed first, so the restored
			// originals do not collide with them.
			var files = Directory.GetFiles(JsDir, "*" + JsExt);
			if (files != null)
			{
				foreach (var file in files)
				{
					File.Delete(file);
				}
			}

			foreach (var dir in FilesToProcess)
			{
				var dirPath = Path.Combine(JsDir, dir);
				if (Directory.Exists(dirPath))
				{
					Directory.Delete(dirPath, true);
				}
			}

			files = Directory.GetFiles(JsDirBackup, "*" + JsBackupExt);
			if (files != null)
			{
				foreach (var file in files)
				{
					// Reverses the backup rename: js.bak\rpg_core.js.bak becomes js\rpg_core.js.
					File.Move(file, file.Replace(JsDirBackup, JsDir));
				}
			}

			Directory.Delete(JsDirBackup, true);

			if (File.Exists(IndexBackup))
			{
				if (File.Exists(IndexFile))
				{
					File.Delete(IndexFile);
				}
				File.Move(IndexBackup, IndexFile);
			}

			Console.WriteLine("还原完成，按任意键退出...");
			Console.ReadKey();
		}
	}
}
