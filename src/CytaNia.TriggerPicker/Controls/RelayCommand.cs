/*
 * Wraps a delegate as a WPF command that can always execute and passes the command parameter to
 * it.
 */
using System;
using System.Windows.Input;

namespace CytaNia.TriggerPicker.Controls
{
    internal sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _exec;

        public RelayCommand(Action<object> exec)
        {
            _exec = exec;
        }

        public bool CanExecute(object p) => true;

        public void Execute(object p) => _exec(p);

        /// <summary>
        /// The accessors do nothing, because CanExecute never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
