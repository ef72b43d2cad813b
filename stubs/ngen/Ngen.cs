// Stand-in for Microsoft's native image generator, ngen.exe, which can't be had here.
// It compiles nothing: it keeps its own list of installed native images in ngen.list
// beside itself, one "full name<TAB>path" line each, and prints a line for each action.
// Arguments: [-nologo] [-delete] [-debug] <assembly path or name>
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Sony.RaldaVo.Stubs
{
    public class Ngen
    {
        private static int Main(string[] args)
        {
            bool deleteMode = false;
            bool debugMode = false;
            string target = null;
            foreach (string arg in args)
            {
                switch (arg.ToLower())
                {
                    case "-nologo": break;
                    case "-delete": deleteMode = true; break;
                    case "-debug": debugMode = true; break;
                    // Any argument other than these three dash options is taken as the assembly,
                    // and a later one replaces an earlier one. A slash option such as /delete
                    // therefore becomes the target here, whereas the real ngen.exe also accepts
                    // its options written with a slash.
                    default: target = arg; break;
                }
            }
            if (null == target)
            {
                Console.WriteLine("Error: no assembly was given.");
                return 1;
            }

            string listPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ngen.list");
            List<string> images = new List<string>();
            if (File.Exists(listPath))
            {
                images.AddRange(File.ReadAllLines(listPath));
            }

            int result = deleteMode ? Uninstall(images, target) : Install(images, target, debugMode);
            File.WriteAllLines(listPath, images.ToArray());
            return result;
        }

        private static int Install(List<string> images, string target, bool debugMode)
        {
            // An assembly's full name is looked for in the working folder.
            string path = target;
            if (!File.Exists(path) && target.Contains(","))
            {
                string shortName = new AssemblyName(target).Name;
                path = File.Exists(shortName + ".exe") ? shortName + ".exe" : shortName + ".dll";
            }
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
            {
                Console.WriteLine("Error: the file does not exist: {0}", path);
                return 1;
            }

            string fullName;
            try
            {
                fullName = AssemblyName.GetAssemblyName(path).FullName;
            }
            catch (BadImageFormatException)
            {
                Console.WriteLine("Error: not a .NET assembly: {0}", path);
                return 1;
            }

            images.RemoveAll(delegate(string image) { return image.StartsWith(fullName + "\t"); });
            images.Add(fullName + "\t" + path);
            Console.WriteLine("Installing assembly {0}{1}", fullName, debugMode ? " (debug)" : "");
            return 0;
        }

        private static int Uninstall(List<string> images, string target)
        {
            List<string> matches = images.FindAll(delegate(string image)
            {
                string[] parts = image.Split('\t');
                string shortName = parts[0].Split(',')[0];
                return target == parts[0] || target == shortName
                    || (Path.IsPathRooted(target) && Path.GetFullPath(target) == parts[1]);
            });
            if (0 == matches.Count)
            {
                Console.WriteLine("Error: the assembly is not installed: {0}", target);
                return 1;
            }

            foreach (string image in matches)
            {
                images.Remove(image);
                Console.WriteLine("Uninstalling assembly {0}", image.Split('\t')[0]);
            }
            return 0;
        }
    }
}
