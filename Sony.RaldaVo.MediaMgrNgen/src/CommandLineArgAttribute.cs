/*
 * Gives a property a name, help text and starting value. CommandLineParser assigns DefaultValue
 * first, sets the property to true when "/name" or "-name" appears, and lists Name and Description
 * in its usage text.
 */
namespace Sony.RaldaVo.Tools {
	using System;

	/// <summary>
	/// Marks a bool property as the command-line argument "/name" (or "-name").
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class CommandLineArgAttribute : Attribute {
		private string m_name;
		private string m_description;
		private object m_defaultValue;

		public CommandLineArgAttribute(string name, string description, object defaultValue) {
			m_name = name;
			m_description = description;
			m_defaultValue = defaultValue;
		}

		public string Name {
			get {
				return m_name;
			}
		}

		public string Description {
			get {
				return m_description;
			}
		}

		public object DefaultValue {
			get {
				return m_defaultValue;
			}
		}
	}
}
