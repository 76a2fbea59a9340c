/*
 * Static helpers that show a folder picker, a save-file dialog or an open-file dialog from
 * Ookii.Dialogs and return the chosen path. Each builds its dialog in a using block, so it is
 * disposed after ShowDialog returns, and each returns string.Empty unless the user confirms with
 * OK, so callers test for an empty string rather than null.
 */
using System;
using System.Windows.Forms;
using Ookii.Dialogs.WinForms;

public static class Dialogs
{
    /// <summary>
    /// Open folder dialog
    /// </summary>
    /// <param name="title">Title of your dialog</param>
    /// <returns>Path of the selected folder or string.empty</returns>
    public static string SelectFolder(string title = null, string pathToLastFolder = null)
    {
        string path = string.Empty;
        using (var fbd = new VistaFolderBrowserDialog())
        {
            fbd.RootFolder = Environment.SpecialFolder.MyComputer;
            fbd.Description = title;
            // pathToLastFolder preselects a folder, while browsing starts from My Computer.
            fbd.SelectedPath = pathToLastFolder;

            DialogResult result = fbd.ShowDialog();

            if (result == DialogResult.OK)
            {
                path = fbd.SelectedPath;
            }
        }

        return path;
    }

    public static string SelectSavePath(string filter, string title = null, string pathToLastFolder = null, string filename = null)
    {
        string path = string.Empty;
        using (var prompt = new VistaSaveFileDialog())
       {
            // filter uses the WinForms filter format of description and pattern pairs separated by
            // bars.
            prompt.Filter = filter;
            prompt.Title = title;
            prompt.FileName = filename;
            prompt.InitialDirectory = pathToLastFolder;

            DialogResult result = prompt.ShowDialog();

            if (result == DialogResult.OK)
            {
                path = prompt.FileName;
            }


        }

        return path;
    }

    public static string SelectOpenPath(string filter, string title = null, string pathToLastFolder = null, string filename = null)
    {
        string path = string.Empty;
        using (var prompt = new VistaOpenFileDialog())
        {
            prompt.Filter = filter;
            prompt.Title = title;
            prompt.FileName = filename;
            // Unlike SelectSavePath, a null starting folder is replaced with the path of the My
            // Computer special folder.
            prompt.InitialDirectory = pathToLastFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);

            DialogResult result = prompt.ShowDialog();

            if (result == DialogResult.OK)
            {
                path = prompt.FileName;
            }


        }

        return path;
    }
}
