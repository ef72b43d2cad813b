// Stand-in for the Sony RaldaVo Media Manager product, which can't be had here: the
// assembly that the Media Manager diagnostic and ngen programs examine. Its main class
// has Initialize and Terminate, and it references log4net as the product does.
// Run as a program with a folder, it does what the product's installer leaves behind:
//   mono Sony.RaldaVo.MediaManager.exe <folder>
// makes the template, reference library and SQL data folders in <folder> and writes the
// Media Manager and MSDE values under HKEY_LOCAL_MACHINE.
namespace Sony.RaldaVo.MediaManager {
	using System;
	using System.IO;
	using log4net;
	using Microsoft.Win32;

	public class MediaManager {
		private static readonly ILog m_log = LogManager.GetLogger(typeof(MediaManager));

		public void Initialize(int mode, bool shared, int lcid) {
			m_log.Info(String.Format("Media Manager initialized (mode {0}, shared {1}, lcid {2}).", mode, shared, lcid));
		}

		public void Terminate() {
			m_log.Info("Media Manager terminated.");
		}

		public static void Main(string[] args) {
			string folder = Path.GetFullPath(args[0]);
			string templateDir = Directory.CreateDirectory(Path.Combine(folder, "Templates")).FullName;
			File.WriteAllText(Path.Combine(templateDir, "Default.medialib-bak"), "");
			string referenceLibDir = Directory.CreateDirectory(Path.Combine(folder, "ReferenceLib")).FullName;
			string sqlDataRoot = Directory.CreateDirectory(Path.Combine(folder, "MSSQL")).FullName;

			string assemblyName = typeof(MediaManager).Assembly.FullName;
			string className = typeof(MediaManager).FullName;
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Sony RaldaVo\Shared Information\Media Manager")) {
				key.SetValue("AssemblyName", assemblyName);
				key.SetValue("AssemblyName2", assemblyName);
				key.SetValue("ClassName", className);
				key.SetValue("ClassName2", className);
				key.SetValue("TemplateDir", templateDir);
				key.SetValue("ReferenceLibDir", referenceLibDir);
			}
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\SONY_MEDIAMGR\Setup")) {
				key.SetValue("SQLDataRoot", sqlDataRoot);
				key.SetValue("PatchLevel", "8.00.2039");
			}
			Console.WriteLine("Media Manager installed in {0}", folder);
		}
	}
}
