using System.Collections;
using System.Windows.Forms;

namespace XPhoneServerBackup
{
   /// <summary>
   /// Same comparison as NodeSorter: a node with children sorts before a childless one.
   /// Arguments must be TreeNodes.
   /// </summary>
   public class Gridsorter : IComparer
   {
        public int Compare(object thisObj, object otherObj)
        {
            TreeNode nodeX = thisObj as TreeNode;
            TreeNode nodeY = otherObj as TreeNode;

            if (nodeX.Nodes.Count > 0)
            {
                if (nodeY.Nodes.Count == 0)
                    return -1;
                return string.Compare(nodeX.Text, nodeY.Text);
            }
            if (nodeY.Nodes.Count > 0)
            {
                if (nodeX.Nodes.Count == 0)
                    return 1;
                return string.Compare(nodeX.Text, nodeY.Text);
            }
            return string.Compare(nodeX.Text, nodeY.Text);
        }
    }
}
