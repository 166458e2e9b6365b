/*
 * Builds the manager on a Windows Forms synchronization context, loads its settings, ties it to
 * the main window and then runs the message loop.
 */
using System;
using System.Windows.Forms;

namespace LocalServiceContainer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var manager = new ServiceManager(new WindowsFormsSynchronizationContext());
            manager.Load();
            var mainFrame = new MainFrame(manager);
            manager.Start(mainFrame);
            Application.Run(mainFrame);
        }
    }
}
