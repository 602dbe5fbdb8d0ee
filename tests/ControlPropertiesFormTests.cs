/*
 * Checks that the property dialog edits a copy of the control, pushes edits to the live one and
 * restores the last selected property on reopening.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using HostDotNETManager;
using Xunit;

public class ControlPropertiesFormTests
{
	private static PropertyGrid Grid(ControlPropertiesForm form)
	{
		return (PropertyGrid)typeof(ControlPropertiesForm).GetField("propertyGrid1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	[Fact]
	public unsafe void GridEditsACopyAppliedToTheLiveControlAndKeepsTheSelection()
	{
		string stateFile = Path.GetTempFileName();
		// Only the unused path is kept, so the first dialog finds no saved selection.
		File.Delete(stateFile);
		using (Form host = new Form())
		{
			Button button = new Button();
			button.Text = "before";
			host.Controls.Add(button);
			host.Show();
			NativeControl nativeControl;
			nativeControl.wnd.m_hWnd = (HWND__*)button.Handle.ToPointer();

			ControlPropertiesForm form = new ControlPropertiesForm(&nativeControl, stateFile);
			form.Show();
			PropertyGrid grid = Grid(form);
			Button copy = Assert.IsType<Button>(grid.SelectedObject);
			Assert.NotSame(button, copy);
			Assert.Equal("before", copy.Text);

			TypeDescriptor.GetProperties(copy)["Text"].SetValue(copy, "after");
			// Setting the value through its descriptor raises no grid event, so the handler is
			// invoked directly.
			typeof(ControlPropertiesForm).GetMethod("OnPropertyValueChanged", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(form, new object[] { grid, new PropertyValueChangedEventArgs(null, "before") });
			Assert.Equal("after", button.Text);

			GridItem root = grid.SelectedGridItem;
			while (root.Parent != null)
			{
				root = root.Parent;
			}
			GridItem chosen = root.GridItems[0].GridItems[0];
			// The chosen item differs from the current one, so the later match proves a restore
			// and not a default selection.
			Assert.NotEqual(grid.SelectedGridItem.Label, chosen.Label);
			grid.SelectedGridItem = chosen;
			form.Close();
			// Closing the dialog writes the selected label to the state file.
			Assert.Equal(chosen.Label, File.ReadAllText(stateFile));

			form = new ControlPropertiesForm(&nativeControl, stateFile);
			form.Show();
			Assert.Equal(chosen.Label, Grid(form).SelectedGridItem.Label);
			form.Close();
		}
		File.Delete(stateFile);
	}
}
