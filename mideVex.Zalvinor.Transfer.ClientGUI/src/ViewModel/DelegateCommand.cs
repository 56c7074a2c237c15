using System;
using System.Windows.Input;

namespace mideVex.Zalvinor.Transfer.ClientGUI.ViewModel
{
	/// <summary>
	/// A command that always can run and runs the given action.
	/// </summary>
	public class DelegateCommand : ICommand
	{
		private readonly Action action;

		public DelegateCommand(Action action)
		{
			this.action = action;
		}

		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			action();
		}
	}
}
