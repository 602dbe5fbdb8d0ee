using System.Reflection;
using System.Drawing;

namespace HostDotNETManager
{
	/// <summary>
	/// Immutable record of one toolbox-eligible control type: its assembly name, type name,
	/// namespace, whether the assembly came from the GAC, and its toolbox image, which may be null.
	/// </summary>
	public class MyComponent
	{
		private AssemblyName assembly;
		private string			name;
		private string			namespace_;
		private bool			fromGAC;
		private Image			toolboxImage;

		public MyComponent(AssemblyName assembly, string name, string namespace_, bool fromGAC, Image toolboxImage)
		{
			this.assembly = assembly;
			this.name = name;
			this.namespace_ = namespace_;
			this.fromGAC = fromGAC;
			this.toolboxImage = toolboxImage;
		}

		public AssemblyName GetAssemblyName() {

			AssemblyName refer_ = assembly;
			return refer_;
		}

		public string GetName() {

			string refer_ = name;
			return refer_;
		}

		public string GetNamespace() {

			string refer_ = namespace_;
			return refer_;
		}

		public bool IsFromGAC() {

			bool refer_ = fromGAC;
			return refer_;
		}

		public Image GetToolboxImage() {

			Image refer_ = toolboxImage;
			return refer_;
		}
	}
}
