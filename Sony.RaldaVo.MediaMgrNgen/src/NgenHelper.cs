namespace Sony.RaldaVo.Tools {
	using System.Diagnostics;
	using System.IO;

	/// <summary>
	/// Runs the ngen.exe of the runtime folder, as NGenTool does, and waits for it to end.
	/// </summary>
	public class NgenHelper {
		public static void NgenDelete(string assemblyName) {
			RunNgen("-nologo -delete " + assemblyName);
		}

		public static void NgenAdd(string assemblyPath) {
			// The path is quoted so that one with spaces stays a single argument. Delete takes a
			// bare name instead.
			RunNgen("-nologo \"" + assemblyPath + "\"");
		}

		private static void RunNgen(string arguments) {
			// The folder that holds the assembly of int is the runtime folder.
			string ngenPath = Path.Combine(Path.GetDirectoryName(typeof(int).Assembly.Location), "ngen.exe");
			ProcessStartInfo info = new ProcessStartInfo(ngenPath, arguments);
			info.UseShellExecute = false;
			using (Process proc = Process.Start(info)) {
				proc.WaitForExit();
			}
		}
	}
}
