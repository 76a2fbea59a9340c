// Stand-in for Ookii.Dialogs.WinForms (not served by the package registry): each Vista dialog hands on
// to the Windows Forms dialog of the same kind, which runs under Mono. The player runs no Windows Forms
// message loop: a disposed dialog's window leaves the screen through Application.DoEvents.
using System;
using System.Windows.Forms;

namespace Ookii.Dialogs.WinForms
{
    public class VistaFolderBrowserDialog : IDisposable
    {
        readonly FolderBrowserDialog dialog = new FolderBrowserDialog();
        public Environment.SpecialFolder RootFolder { get => dialog.RootFolder; set => dialog.RootFolder = value; }
        public string Description { get => dialog.Description; set => dialog.Description = value ?? string.Empty; }
        public string SelectedPath { get => dialog.SelectedPath; set => dialog.SelectedPath = value ?? string.Empty; }
        public DialogResult ShowDialog() => dialog.ShowDialog();
        public void Dispose()
        {
            dialog.Dispose();
            Application.DoEvents();
        }
    }

    public class VistaFileDialog<T> : IDisposable where T : FileDialog, new()
    {
        readonly T dialog = new T();
        public string Filter { get => dialog.Filter; set => dialog.Filter = value; }
        public string Title { get => dialog.Title; set => dialog.Title = value; }
        public string FileName { get => dialog.FileName; set => dialog.FileName = value; }
        public string InitialDirectory { get => dialog.InitialDirectory; set => dialog.InitialDirectory = value; }
        public DialogResult ShowDialog() => dialog.ShowDialog();
        public void Dispose()
        {
            dialog.Dispose();
            Application.DoEvents();
        }
    }

    public class VistaSaveFileDialog : VistaFileDialog<SaveFileDialog> { }

    public class VistaOpenFileDialog : VistaFileDialog<OpenFileDialog> { }
}
