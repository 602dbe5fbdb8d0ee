namespace HostDotNETManager
{
	internal partial class LoadAssemblies
	{
		/// <summary>
		/// The folder that holds the program's own assembly file (not a shadow copy of it), ending in a
		/// separator.
		/// </summary>
		public static string GetPath() {

			return System.IO.Path.GetDirectoryName(new System.Uri(typeof(LoadAssemblies).Assembly.CodeBase).LocalPath) + System.IO.Path.DirectorySeparatorChar;
		}
	}
}
