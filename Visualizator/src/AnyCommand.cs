/*
 * Wraps a parameterless key-binding callback as a WPF ICommand that is always executable.
 */
using System;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Visualizator
{
    class AnyCommand : ICommand
    {
		public KeyBinding.OnEvent Command;

		public AnyCommand(KeyBinding.OnEvent command)
		{
			Command = command;
		}

        public void Execute(object parameter)
        {
            // A missing callback is logged and skipped rather than invoked, so a broken binding
            // does not throw during input handling.
            if (Command == null) {
                Logger.Info("Trying to execute NULL command. See WARNING in log before.");
                return;
            }
			Command();
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}
