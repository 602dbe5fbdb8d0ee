// Stand-in for MyGAC.dll, the small managed wrapper of the Windows GAC API that
// LoadAssemblies.Load loads by reflection. It enumerates this runtime's own GAC folder,
// <gac>/<Name>/<Version>_<Culture>_<Token>/, one entry per assembly folder.
using System;
using System.Collections;
using System.Globalization;
using System.IO;

/// <summary>
/// One GAC entry: the assembly's name and its version folder's name.
/// </summary>
public class IAssemblyName
{
	internal string name;
	internal string[] folderParts;
}

public class AssemblyCache
{
	public static IEnumerator CreateGACEnum()
	{
		// mscorlib lies in <prefix>/lib/mono/<profile>/, the GAC in <prefix>/lib/mono/gac/.
		string gac = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location)), "gac");
		ArrayList folders = new ArrayList();
		if (Directory.Exists(gac))
		{
			foreach (string nameFolder in Directory.GetDirectories(gac))
			{
				folders.AddRange(Directory.GetDirectories(nameFolder));
			}
		}
		return folders.GetEnumerator();
	}

	public static int GetNextAssembly(IEnumerator enumerator, out IAssemblyName name)
	{
		name = null;
		if (!enumerator.MoveNext())
		{
			return 1;
		}
		string folder = (string)enumerator.Current;
		name = new IAssemblyName();
		name.name = Path.GetFileName(Path.GetDirectoryName(folder));
		name.folderParts = Path.GetFileName(folder).Split('_');
		return 0;
	}

	public static string GetName(IAssemblyName name)
	{
		return name.name;
	}

	public static Version GetVersion(IAssemblyName name)
	{
		return new Version(name.folderParts[0]);
	}

	public static CultureInfo GetCulture(IAssemblyName name)
	{
		return name.folderParts[1].Length == 0 ? CultureInfo.InvariantCulture : new CultureInfo(name.folderParts[1]);
	}

	public static byte[] GetPublicKeyToken(IAssemblyName name)
	{
		string token = name.folderParts[2];
		byte[] bytes = new byte[token.Length / 2];
		for (int i = 0; i < bytes.Length; i++)
		{
			bytes[i] = Convert.ToByte(token.Substring(2 * i, 2), 16);
		}
		return bytes;
	}
}
