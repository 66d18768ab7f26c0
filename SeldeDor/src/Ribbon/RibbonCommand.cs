using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace SeldeDor.Ribbon
{
    /// <summary>
    /// Command handler of the plug-in's ribbon buttons: sends the button's command to AutoCAD's
    /// command line.
    /// </summary>
    public class RibbonCommand : ICommand
    {
        private readonly string command;

        public RibbonCommand(string command)
        {
            this.command = command;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(command + " ", true, false, true);
        }
    }
}
