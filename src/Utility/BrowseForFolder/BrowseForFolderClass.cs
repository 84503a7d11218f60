using System;
using System.Windows.Forms;

using System.Windows.Forms.Design;


namespace Utility.BrowseForFolder
{
    /// <summary>
    /// Derives from FolderNameEditor only to reach its nested FolderBrowser type.
    /// </summary>
    public class BrowseForFolderClass : FolderNameEditor 
    {
        FolderNameEditor.FolderBrowser myFolderBrowser = null;
        public String BrowseForFolder(String title)
        {
            myFolderBrowser = new FolderNameEditor.FolderBrowser();

            myFolderBrowser.Description = title;

            myFolderBrowser.ShowDialog();

            String str;
            str = myFolderBrowser.DirectoryPath;
            // Appends a trailing directory separator only to a non-empty path, so "C:\Temp" becomes
            // "C:\Temp\" on Windows, while an empty result from a cancelled dialog stays empty.
            if ( str.Length > 0 && str.Substring(str.Length - 1, 1) != System.IO.Path.DirectorySeparatorChar.ToString()) str += System.IO.Path.DirectorySeparatorChar;
            return str;
        }

        ~BrowseForFolderClass()
        {
            if (myFolderBrowser != null)
                myFolderBrowser.Dispose();
        }
    }
}
