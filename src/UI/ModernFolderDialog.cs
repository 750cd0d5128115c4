using System.IO;
using System.Windows.Forms;

namespace SolneRix.UI
{
    /// <summary>文件夹选择框：返回选中的文件夹，取消返回 null。</summary>
    internal static class ModernFolderDialog
    {
        public static string Show(IWin32Window owner, string title, string initialPath)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = title;
                dlg.ShowNewFolderButton = false;
                if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath))
                    dlg.SelectedPath = initialPath;
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }
    }
}
