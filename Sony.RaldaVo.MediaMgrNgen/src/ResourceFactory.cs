namespace Sony.RaldaVo.Kernel {
	using System;
	using System.Resources;

	/// <summary>
	/// Gives the program's own strings, formatted with their arguments.
	/// </summary>
	public class ResourceFactory {
		private static ResourceFactory m_instance = new ResourceFactory();
		private ResourceManager m_resources = new ResourceManager("MediaMgrNgen", typeof(ResourceFactory).Assembly);

		public static ResourceFactory GetInstance() {
			return m_instance;
		}

		public string GetString(string name, params object[] args) {
			// If the name is missing, ResourceManager gives null and String.Format throws.
			return String.Format(m_resources.GetString(name), args);
		}
	}
}
