/*
 * Shows the contents of a backup zip as a tree rooted at the install directory and colours red the
 * files that don't exist there yet. The constructor reads the archive entry names and assigns them
 * to Files2Restore, whose setter rebuilds the tree. InsertNode splits each name at backslashes
 * into nested nodes. ForAllNodes then visits the leaves, and MarkNodes tests each one against the
 * disk through FileExists and colours marked nodes and their ancestors. Errors while building or
 * marking go to OutErrorLog instead of being thrown.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using XPhoneServerBackup.contracts;


namespace XPhoneServerBackup.View
{
    public partial class RestoreDetailsDialog : Form
    {
        public event Action<string> OutErrorLog;

        private BackupConfig _configuration;
        private string _archiveName;
        private StringCollection _files2Restore;

        /// <summary>
        /// Always marks every leaf, Missing marks leaves absent on disk and Overwrite marks those
        /// present; the constructor uses only Missing.
        /// </summary>
        private enum Marktype
        {
            Always=0,
            Missing,
            Overwrite
        }

        public StringCollection Files2Restore
        {
            get { return _files2Restore; }
            // Setting the collection clears and rebuilds the whole tree.
            set
            {
                _files2Restore = value;
                RebuildTree();
            }
        }


        private string LogPrefix = "RestoreDetailsDialog";
        public RestoreDetailsDialog(string archive, BackupConfig a_configuration)
        {
            _archiveName = archive;
            _configuration = a_configuration;

            InitializeComponent();

            this.Text = ResX.Cap_RestoreDetailsDialogTitle;

            lbl_BackupContent.Text = string.Format(ResX.Cap_ContentOfBackup, _configuration.BackupDir, _archiveName);
            m_tvFiles2Restore.BeginUpdate();
            PreviewFiles();
            // Marking must run after PreviewFiles, because MarkNodes reads each node's FullPath,
            // which only exists once the tree is built.
            // TopNode is null when the archive has no entries, because RebuildTree adds no root in
            // that case.
            if (m_tvFiles2Restore.TopNode != null)
            {
                ForAllNodes(m_tvFiles2Restore.TopNode, Marktype.Missing);
                m_tvFiles2Restore.TopNode.Expand();
            }
            m_tvFiles2Restore.EndUpdate();
        }

        private void PreviewFiles()
        {
            // A missing or unreadable archive makes ZipFile.Open throw, and that exception leaves
            // the constructor.
            using (ZipArchive archive = ZipFile.Open(Path.Combine(_configuration.BackupDir, _archiveName), ZipArchiveMode.Read))
            {
                if (archive == null)
                    return;

                StringCollection files = new StringCollection();

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    files.Add(entry.FullName);
                }
                Files2Restore = files;
            }
        }

        private void RebuildTree()
        {
            try
            {
                m_tvFiles2Restore.Nodes.Clear();
                // The root node's text is the full install directory, so each leaf's FullPath
                // becomes an absolute path that FileExists can check.
                string InstallDirShort = _configuration.InstallDir;
                if (_files2Restore.Count > 0)
                {
                    TreeNode startNode = new TreeNode(InstallDirShort);
                    m_tvFiles2Restore.Nodes.Add(startNode);
                    foreach (var item in _files2Restore)
                    {
                        // These entries are left out of the tree and so are never marked: names
                        // ending in the listed file names, in .log or in the raw analytics
                        // database name, and names starting with XPhoneServerBackup_. The
                        // comparisons are case-sensitive.
                        if (!item.EndsWith("Atlas.dll")
                            && !item.EndsWith("ArchiveInfo.xml")
                            && !item.EndsWith("Registrykeys.xml")
                            && !item.EndsWith(_configuration.DatabaseAnalyticsRaw)
                            && !item.StartsWith("XPhoneServerBackup_")
                            && !item.EndsWith(".log"))
                            InsertNode(item, startNode);
                    }

                    m_tvFiles2Restore.TreeViewNodeSorter = new NodeSorter();
                    m_tvFiles2Restore.Sort();
                    startNode.EnsureVisible();
                }
            }
            catch (Exception ex)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }
        }


        /// <summary>
        /// Example: "Data\Cfg\a.xml" takes the token Data, reuses or creates that child, recurses
        /// with "Cfg\a.xml", and finally adds the leaf a.xml. Only backslashes split, so a name
        /// with forward slashes or a leading backslash becomes one leaf. Leaves are added without a
        /// duplicate check.
        /// </summary>
        private void InsertNode(string a_file, TreeNode a_startNode)
        {
            try
            {
                string token = "Error";
                int ix = a_file.IndexOf(@"\");
                if (ix > 0)
                {
                    string restExtractFilename = a_file.Substring(ix + 1);
                    token = a_file.Substring(0, ix);
                    bool exists = false;
                    foreach (TreeNode item in a_startNode.Nodes)
                    {
                        if (item.Text == token)
                        {
                            exists = true;
                            InsertNode(restExtractFilename, item);
                        }
                    }
                    if (!exists)
                    {
                        TreeNode tn = new TreeNode(token);
                        a_startNode.Nodes.Add(tn);
                        InsertNode(restExtractFilename, tn);
                    }
                    return;
                }
                else
                {
                    token = a_file;
                    TreeNode tn = new TreeNode(token);
                    a_startNode.Nodes.Add(tn);
                }
            }
            catch (Exception ex)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }
        }

        /// <summary>
        /// Children are visited before the leaf test, so every leaf at any depth is reached. Folder
        /// nodes are coloured only when MarkNodes climbs up from a marked leaf.
        /// </summary>
        private void ForAllNodes(TreeNode startNode, Marktype a_type)
        {
            foreach (TreeNode oDir in startNode.Nodes)
            {
                ForAllNodes(oDir, a_type);
                if (oDir.Nodes.Count == 0)
                {
                    MarkNodes(oDir, a_type);
                }
            }


        }

        private void MarkNodes(TreeNode a_node, Marktype a_type)
        {
            try
            {
                bool isMarked = false;
                if (a_type == Marktype.Missing)
                    isMarked = !FileExists(a_node);
                else if (a_type == Marktype.Overwrite)
                    isMarked = FileExists(a_node);
                else if (a_type == Marktype.Always)
                    isMarked = true;

                // A node named like the file name of either configured database is never coloured,
                // and climbing stops there.
                if (isMarked
                    && a_node.Text != System.IO.Path.GetFileName(_configuration.DatabaseAnalytics)
                    && a_node.Text != System.IO.Path.GetFileName(_configuration.DatabaseXPhone))
                {
                    a_node.ForeColor = Color.Red;
                    a_node.EnsureVisible();
                    // Climbing applies the same mark type to the parent. With Missing, File.Exists
                    // is false for a folder path, so the colour spreads up to the root. With
                    // Overwrite it stops at the leaf.
                    if (a_node.Parent != null)
                    {
                        MarkNodes(a_node.Parent, a_type);
                    }
                }
            }
            catch (Exception ex)
            {
                OutErrorLog($"{LogPrefix}.{MethodBase.GetCurrentMethod().Name} {ex}");
            }
        }

        private bool FileExists(TreeNode a_node)
        {
            return File.Exists(a_node.FullPath.Replace(m_tvFiles2Restore.PathSeparator, Path.DirectorySeparatorChar.ToString()));
        }
    }
}
