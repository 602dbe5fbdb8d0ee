using System.Windows.Forms;

namespace HostDotNETManager
{
	public partial class ControlPropertiesForm {

		private string selectedItem;

		/// <summary>
		/// Applies the design-time copy's values to the live control; a change raised while they
		/// are applied is not applied again.
		/// </summary>
		private unsafe void OnPropertyValueChanged(object sender, PropertyValueChangedEventArgs e) {

			if (insidePropertyChange) {

				return;
			}

			insidePropertyChange = true;

			try {

				this.CopyProperties(propertyGrid1.SelectedObject, Globals.ControlFromWindow((Microsoft.VisualC.MFC.CWnd*)control));
			}
			finally {

				insidePropertyChange = false;
			}
		}

		private void propertyGrid1_SelectedGridItemChanged(object sender, SelectedGridItemChangedEventArgs e) {

			if (checkSelectedItem && e.NewSelection != null) {

				selectedItem = e.NewSelection.Label;
			}
		}

		private void OnFormClosing(object sender, FormClosingEventArgs e) {

			System.IO.File.WriteAllText(saveStateFile, selectedItem);
		}

		private void LoadOldState() {

			if (System.IO.File.Exists(saveStateFile)) {

				selectedItem = System.IO.File.ReadAllText(saveStateFile);
			}
		}

		/// <summary>
		/// Selects again the property that was selected when the dialog last closed.
		/// </summary>
		private void RestoreOldState() {

			GridItem root = propertyGrid1.SelectedGridItem;

			while (root != null && root.Parent != null) {

				root = root.Parent;
			}

			GridItem item = FindGridItem(root, selectedItem);

			if (item != null) {

				propertyGrid1.SelectedGridItem = item;
			}
		}

		/// <summary>
		/// Finds a property by its label among the properties and categories below parent.
		/// </summary>
		private static GridItem FindGridItem(GridItem parent, string label) {

			if (parent == null || label == null) {

				return null;
			}

			foreach (GridItem item in parent.GridItems) {

				if (item.GridItemType == GridItemType.Category) {

					GridItem found = FindGridItem(item, label);

					if (found != null) {

						return found;
					}
				}
				else if (item.Label == label) {

					return item;
				}
			}

			return null;
		}
	}
}
