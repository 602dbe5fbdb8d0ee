/*
 * Orders ListViewItems by the text of one subitem column, column 0 by default, using
 * string.Compare's culture-sensitive comparison; items of another type, or a column beyond an
 * item's subitems, throw.
 */
using System.Collections;
using System.Windows.Forms;

namespace HostDotNETManager
{
	public class ListViewItemComparer : IComparer {
	
		private int col;

		public ListViewItemComparer(int column) {
	
			col = column;
		}

		public ListViewItemComparer() {
	
			col=0;
		}

		public virtual int Compare(object x, object y) {

			ListViewItem itemX = (ListViewItem)x;
			ListViewItem itemY = (ListViewItem)y;

			return string.Compare(itemX.SubItems[col].Text, itemY.SubItems[col].Text);
		}
	}
}
