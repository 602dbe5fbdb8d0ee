/*
 * Tests the event watcher with the test class itself as callback, recording each reported event's
 * name and arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SpySharpLibrary;
using Xunit;

public class SpySharpEventWatcherTests : ISpySharpCallback
{
	/// <summary>
	/// Kept in step with parameters, so an index found in names gives the same event's arguments.
	/// </summary>
	private readonly List<string> names = new List<string>();
	private readonly List<object[]> parameters = new List<object[]>();

	void ISpySharpCallback.EventCallback(string name, object[] parameters)
	{
		this.names.Add(name);
		this.parameters.Add(parameters);
	}

	[Fact]
	public void WatcherReportsEachEventByNameUntilDisposed()
	{
		using (Form form = new Form())
		{
			Button button = new Button();
			form.Controls.Add(button);
			form.Show();
			// Watching the form reports the button's events too, each with the button as sender
			// and an EventArgs.
			SpySharpEventWatcher watcher = new SpySharpEventWatcher("SpySharpEventWatcherTests", form, this, null);

			button.Text = "changed";
			button.PerformClick();

			foreach (string name in new string[] { "TextChanged", "Click" })
			{
				object[] arguments = parameters[names.IndexOf(name)];
				Assert.Same(button, arguments[0]);
				Assert.IsAssignableFrom<EventArgs>(arguments[1]);
			}

			// After Dispose no further events are recorded.
			watcher.Dispose();
			names.Clear();
			button.Text = "after";
			button.PerformClick();
			Assert.Empty(names);
		}
	}

	[Fact]
	public void WatcherReportsEventsOfChildrenInEachContainerOfOneType()
	{
		using (Form form = new Form())
		{
			Button second = null;
			// Two panels of one type, each with a button; second ends up in the last panel.
			for (int i = 0; i < 2; i++)
			{
				Panel panel = new Panel();
				second = new Button();
				panel.Controls.Add(second);
				form.Controls.Add(panel);
			}
			form.Show();
			using (new SpySharpEventWatcher("SpySharpEventWatcherTests", form, this, null))
			{
				second.PerformClick();
				Assert.Same(second, parameters[names.IndexOf("Click")][0]);
			}
		}
	}
}
