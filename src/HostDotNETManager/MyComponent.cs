/*
 * Holds one toolbox candidate found by LoadAssemblies: its assembly name, type name, namespace,
 * whether the assembly came from the global assembly cache, and its toolbox image. Values are set
 * once in the constructor and only read through the getters.
 */
using System.Reflection;
using System.Drawing;

namespace HostDotNETManager
{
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

			return assembly;
		}

		public string GetName() {

			return name;
		}

		public string GetNamespace() {

			return namespace_;
		}

		public bool IsFromGAC() {

			return fromGAC;
		}

		public Image GetToolboxImage() {

			return toolboxImage;
		}
	}
}
