/*
 * Exposes a SelectableControl to UI Automation as a button that supports both the SelectionItem
 * and Invoke patterns. Select, AddToSelection and Invoke requests are marshalled to the owner's
 * dispatcher thread and sent into the same invoke path that a click or key press uses. The owner
 * reports IsSelected changes back through RaiseSelection.
 */
using System;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace CytaNia.TriggerPicker.Controls
{
    internal sealed class SelectableAutomationPeer : FrameworkElementAutomationPeer, ISelectionItemProvider, IInvokeProvider
    {
        private readonly SelectableControl _owner;

        public SelectableAutomationPeer(SelectableControl owner) : base(owner)
        {
            _owner = owner;
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            return AutomationControlType.Button;
        }

        protected override string GetClassNameCore()
        {
            return "TriggerControl";
        }

        /// <summary>
        /// Falls back to the owner's Display text when the base peer gives no name, for example
        /// when AutomationProperties.Name is not set.
        /// </summary>
        protected override string GetNameCore()
        {
            var name = base.GetNameCore();
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            return _owner.Display;
        }

        public override object GetPattern(PatternInterface patternInterface)
        {
            if (patternInterface == PatternInterface.SelectionItem)
            {
                return this;
            }
            if (patternInterface == PatternInterface.Invoke)
            {
                return this;
            }
            return base.GetPattern(patternInterface);
        }

        public bool IsSelected => _owner.IsSelected;

        public IRawElementProviderSimple SelectionContainer => null;

        public void AddToSelection()
        {
            InvokeOwner();
        }

        public void RemoveFromSelection()
        {
        }

        public void Select()
        {
            InvokeOwner();
        }

        public void Invoke()
        {
            InvokeOwner();
        }

        private void InvokeOwner()
        {
            // Dispatcher.Invoke runs synchronously on the owner's thread, so this returns only
            // after the owner's Invoked handlers have finished.
            _owner.Dispatcher.Invoke(new Action(_owner.InvokeFromAutomation));
        }

        public void RaiseSelection(bool selected)
        {
            // The old value is reported as the opposite of the new one, since selection is a
            // two-valued flag.
            RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, !selected, selected);
        }
    }
}
