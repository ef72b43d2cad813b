/*
 * Parse makes two passes over the target's public properties by reflection. First every attributed
 * property gets its default; then each argument is matched by name, without regard to case,
 * against the text after its first character. An argument that matches nothing throws
 * ArgumentException carrying the text from GetUsage.
 */
namespace Sony.RaldaVo.Tools {
	using System;
	using System.Reflection;
	using System.Text;

	/// <summary>
	/// Fills an object's CommandLineArg properties from the command line:
	/// each starts at its default value, and "/name" or "-name" sets it to true.
	/// </summary>
	public class CommandLineParser {
		public static void Parse(string[] args, object target) {
			foreach (PropertyInfo property in target.GetType().GetProperties()) {
				CommandLineArgAttribute arg = GetArg(property);
				if (arg != null) {
					property.SetValue(target, arg.DefaultValue, null);
				}
			}
			foreach (string text in args) {
				PropertyInfo found = null;
				// An argument without a leading / or - never matches, so a bare "silent" throws.
				// "--silent" is looked up as the name "-silent".
				if (text.StartsWith("/") || text.StartsWith("-")) {
					foreach (PropertyInfo property in target.GetType().GetProperties()) {
						CommandLineArgAttribute arg = GetArg(property);
						if (arg != null && String.Compare(arg.Name, text.Substring(1), true) == 0) {
							// The loop does not stop at a match, so if two properties share a name
							// the last one found wins.
							found = property;
						}
					}
				}
				if (found == null) {
					throw new ArgumentException("Unknown argument: " + text + Environment.NewLine + GetUsage(target.GetType()));
				}
				found.SetValue(target, true, null);
			}
		}

		public static string GetUsage(Type type) {
			StringBuilder usage = new StringBuilder("Arguments:");
			foreach (PropertyInfo property in type.GetProperties()) {
				CommandLineArgAttribute arg = GetArg(property);
				if (arg != null) {
					// {1,-16} left-aligns the name in 16 columns, so descriptions line up after
					// "/silent" and longer names.
					usage.AppendFormat("{0}  /{1,-16}{2}", Environment.NewLine, arg.Name, arg.Description);
				}
			}
			return usage.ToString();
		}

		private static CommandLineArgAttribute GetArg(PropertyInfo property) {
			return (CommandLineArgAttribute) Attribute.GetCustomAttribute(property, typeof(CommandLineArgAttribute));
		}
	}
}
