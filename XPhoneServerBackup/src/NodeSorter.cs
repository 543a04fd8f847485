using System.Collections;
using System.Windows.Forms;

namespace XPhoneServerBackup
{
   /// <summary>
   /// Orders tree nodes by text. Nodes that have children sort before childless
   /// nodes. Arguments must be TreeNodes, or the cast yields null and throws.
   /// </summary>
   public class NodeSorter : IComparer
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
