using System.Collections;
using System.Windows.Forms;

namespace HostDotNETManager
{
	/// <summary>
	/// Sorts ListView items by the text of one subitem column, column 0 by default.
	/// </summary>
	public class ListViewItemComparer : IComparer {
	
		private int col;

		public ListViewItemComparer(int column) {
	
			col = column;
		}

		public ListViewItemComparer() {
	
			col=0;
		}

		public virtual int Compare(object x_, object y_) {

			ListViewItem x = null, y = null;

			x = (ListViewItem)x_;
			y = (ListViewItem)y_;

			// Uses culture-sensitive comparison; a column index past an item's subitems throws.
			int return_ = string.Compare(x.SubItems[col].Text, y.SubItems[col].Text);

			return return_;
		}
	}
}
