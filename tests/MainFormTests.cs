/*
 * Drives the main form end to end: toolbox filled, column sort, hosting a Button and logging its
 * TextChanged event.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using HostDotNETManager;
using Xunit;

public class MainFormTests
{
	[Fact]
	public void ToolboxSortsAndHostsAControlWhoseEventsAreLogged()
	{
		using (MainForm form = new MainForm())
		{
			form.Show();
			// Lets the Shown handler run, which fills the toolbox.
			Application.DoEvents();
			ListViewItem buttonItem = null;
			foreach (ListViewItem item in form.listView1.Items)
			{
				if (item.Text == "Button") buttonItem = item;
			}
			Assert.NotNull(buttonItem);

			// ColumnClick is raised through the protected OnColumnClick; the loop after it expects
			// names in ascending order.
			typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(form.listView1, new object[] { new ColumnClickEventArgs(0) });
			for (int i = 1; i < form.listView1.Items.Count; i++)
			{
				Assert.True(string.Compare(form.listView1.Items[i - 1].Text, form.listView1.Items[i].Text) <= 0);
			}

			form.HostComponent((MyComponent)buttonItem.Tag);
			Button button = Assert.IsType<Button>(Assert.Single(form.panelHost.Controls));
			button.Text = "changed";
			Assert.Contains("TextChanged", form.listEvents.Items.Cast<object>());
			form.Close();
		}
	}
}
