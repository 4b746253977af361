/*
 * Wraps a delegate as an ICommand whose enabled state is a stored flag rather than a predicate.
 * Callers toggle it with SetCanExecute, which raises CanExecuteChanged so bound controls requery.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.Common.ViewModels
{
	public class RelayCommand : ICommand
	{
		private readonly Action<object> _execute;

		/// <summary>
		/// Starts enabled until SetCanExecute(false) is called.
		/// </summary>
		private bool canExecute = true;

		public RelayCommand(Action<object> execute)
		{
			if (execute == null)
			{
				throw new ArgumentNullException("execute");
			}
			_execute = execute;
		}

		#region ICommand Members

		[DebuggerStepThrough]
		public bool CanExecute(object parameter)
		{
			return canExecute;
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			_execute(parameter);
		}

		protected void OnCanExecuteChanged()
		{
			if (CanExecuteChanged != null)
			{
				CanExecuteChanged(this, EventArgs.Empty);
			}
		}

		public void SetCanExecute(bool value)
		{
			// Fires only on an actual change, so passing the current value again raises nothing.
			if (canExecute != value)
			{
				canExecute = value;
				OnCanExecuteChanged();
			}
		}

		#endregion
	}
}
