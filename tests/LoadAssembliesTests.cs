/*
 * Tests filling the toolbox from the GAC and adding a single assembly file, using this test
 * assembly's own three controls.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using HostDotNETManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Of the three controls below only this one is public, concrete and not marked hidden, so it is
/// the only one AddAssembly may list.
/// </summary>
public class ToolboxControl : Control { }

public abstract class AbstractToolboxControl : Control { }

[ToolboxItem(false)]
public class HiddenToolboxControl : Control { }

public class LoadAssembliesTests
{
	[Fact]
	public void LoadFillsTheToolboxFromTheGacOnce()
	{
		// Clearing the flag makes Load scan the GAC even if another test already ran it.
		Globals.AssembliesLoaded = false;
		ProgressBar progressBar = new ProgressBar();

		LoadAssemblies.Load(progressBar);

		ArrayList components = LoadAssemblies.GetComponents();
		Assert.Contains(components.ToArray(), c => ((MyComponent)c).GetName() == "Button" && ((MyComponent)c).GetNamespace() == "System.Windows.Forms" && ((MyComponent)c).IsFromGAC());
		Assert.DoesNotContain(components.ToArray(), c => ((MyComponent)c).GetAssemblyName().Name.StartsWith("System.Design"));
		Assert.True(progressBar.Maximum > 0);
		Assert.Equal(progressBar.Maximum, progressBar.Value);

		int count = components.Count;
		// With the flag now set, a second Load adds no components.
		LoadAssemblies.Load(new ProgressBar());
		Assert.Equal(count, LoadAssemblies.GetComponents().Count);
	}

	[Fact]
	public void AddAssemblyAddsOnlyPublicConcreteToolboxControlsOnce()
	{
		LoadAssemblies.Load(new ProgressBar());
		string file = typeof(ToolboxControl).Assembly.Location;
		string errorMessage = null;

		ArrayList added = LoadAssemblies.AddAssembly(file, ref errorMessage);

		MyComponent component = (MyComponent)Assert.Single(added);
		Assert.Equal("ToolboxControl", component.GetName());
		Assert.Contains(component, LoadAssemblies.GetComponents().ToArray());
		// Adding the same file again yields an empty list and no error message.
		Assert.Empty(LoadAssemblies.AddAssembly(file, ref errorMessage));
		Assert.Null(errorMessage);

		Assert.Null(LoadAssemblies.AddAssembly(file + ".missing", ref errorMessage));
		Assert.NotNull(errorMessage);
	}
}
