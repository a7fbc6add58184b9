/*
 * Represents a selectable trigger as a templated control whose TriggerState drives its IsSelected
 * flag, its automation item status and its StateChanged event. A mouse click on the template's
 * HitTarget part, Enter, Space and automation requests all end in Invoke. Invoke focuses the
 * control and raises Invoked but does not change State, so listeners decide whether to call
 * Select, Clear or MarkDetected. The attached Code, Display and DefaultState values describe each
 * trigger, and DefaultState also sets the starting State.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CytaNia.TriggerPicker.Controls
{
    public class SelectableControl : Control
    {
        public static readonly DependencyProperty SurfaceGeometryProperty =
            DependencyProperty.Register("SurfaceGeometry", typeof(Geometry), typeof(SelectableControl),
                new PropertyMetadata(null));

        public static readonly DependencyProperty HitGeometryProperty =
            DependencyProperty.Register("HitGeometry", typeof(Geometry), typeof(SelectableControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Changes to this property are the only source of IsSelected, through OnStateChanged.
        /// </summary>
        public static readonly DependencyProperty StateProperty =
            DependencyProperty.Register("State", typeof(TriggerState), typeof(SelectableControl),
                new FrameworkPropertyMetadata(TriggerState.Normal, OnStateChanged));

        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(SelectableControl),
                new PropertyMetadata(false));

        /// <summary>
        /// Registered as attached, so it can be set on any element; Code and Display read it back
        /// for this control, and the automation peer falls back to Display for its name.
        /// </summary>
        public static readonly DependencyProperty CodeProperty =
            DependencyProperty.RegisterAttached("Code", typeof(string), typeof(SelectableControl),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DisplayProperty =
            DependencyProperty.RegisterAttached("Display", typeof(string), typeof(SelectableControl),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Changing this value copies it into State only while State is still Normal.
        /// </summary>
        public static readonly DependencyProperty DefaultStateProperty =
            DependencyProperty.RegisterAttached("DefaultState", typeof(TriggerState), typeof(SelectableControl),
                new PropertyMetadata(TriggerState.Normal, OnDefaultStateChanged));

        private ICommand _invokeCommand;

        /// <summary>
        /// Focusable and a tab stop by default, so the Enter and Space bindings can receive key
        /// presses.
        /// </summary>
        static SelectableControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SelectableControl),
                new FrameworkPropertyMetadata(typeof(SelectableControl)));
            FocusableProperty.OverrideMetadata(typeof(SelectableControl),
                new FrameworkPropertyMetadata(true));
            KeyboardNavigation.IsTabStopProperty.OverrideMetadata(typeof(SelectableControl),
                new FrameworkPropertyMetadata(true));
        }

        public SelectableControl()
        {
            // Enter and Space without modifiers invoke the control the same way a click does.
            InputBindings.Add(new KeyBinding(InvokeCommand, Key.Enter, ModifierKeys.None));
            InputBindings.Add(new KeyBinding(InvokeCommand, Key.Space, ModifierKeys.None));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("HitTarget") is UIElement hitTarget)
            {
                // Unsubscribing first keeps a single handler when the template is applied again.
                hitTarget.MouseLeftButtonUp -= OnHitClicked;
                hitTarget.MouseLeftButtonUp += OnHitClicked;
            }
        }

        private void OnHitClicked(object sender, MouseButtonEventArgs e)
        {
            Invoke();
            // Marked handled so the button-up does not route further up the tree.
            e.Handled = true;
        }

        public Geometry SurfaceGeometry
        {
            get => (Geometry)GetValue(SurfaceGeometryProperty);
            set => SetValue(SurfaceGeometryProperty, value);
        }

        public Geometry HitGeometry
        {
            get => (Geometry)GetValue(HitGeometryProperty);
            set => SetValue(HitGeometryProperty, value);
        }

        public TriggerState State
        {
            get => (TriggerState)GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            private set => SetValue(IsSelectedProperty, value);
        }

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (SelectableControl)d;
            var newState = (TriggerState)e.NewValue;
            // IsSelected, the item status and the automation event are all updated before
            // StateChanged fires, so handlers see consistent values.
            control.IsSelected = newState == TriggerState.Selected;
            AutomationProperties.SetItemStatus(control, newState.ToString());
            (UIElementAutomationPeer.FromElement(control) as SelectableAutomationPeer)?.RaiseSelection(control.IsSelected);
            control.StateChanged?.Invoke(control, EventArgs.Empty);
        }

        public event EventHandler StateChanged;

        public static void SetCode(DependencyObject o, string v) => o.SetValue(CodeProperty, v);

        public static string GetCode(DependencyObject o) => (string)o.GetValue(CodeProperty);

        public static void SetDisplay(DependencyObject o, string v) => o.SetValue(DisplayProperty, v);

        public static string GetDisplay(DependencyObject o) => (string)o.GetValue(DisplayProperty);

        public static void SetDefaultState(DependencyObject o, TriggerState v) => o.SetValue(DefaultStateProperty, v);

        public static TriggerState GetDefaultState(DependencyObject o) => (TriggerState)o.GetValue(DefaultStateProperty);

        private static void OnDefaultStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // For example, a control still at Normal whose DefaultState becomes Optional switches
            // to Optional, while one already Selected or Detected keeps its state.
            if (d is SelectableControl control && control.State == TriggerState.Normal)
            {
                control.State = (TriggerState)e.NewValue;
            }
        }

        public string Code => GetCode(this);

        public string Display => GetDisplay(this);

        public void Select()
        {
            State = TriggerState.Selected;
        }

        public void Clear()
        {
            // Optional triggers stay optional; any other default, such as Detected, resets to
            // Normal.
            var defaultState = GetDefaultState(this);
            State = defaultState == TriggerState.Optional ? TriggerState.Optional : TriggerState.Normal;
        }

        public void MarkDetected()
        {
            // A selected trigger stays selected; any other state, including Optional, becomes
            // Detected.
            if (State != TriggerState.Selected)
            {
                State = TriggerState.Detected;
            }
        }

        public event EventHandler Invoked;

        /// <summary>
        /// Created on first use and cached, so both key bindings share one command instance.
        /// </summary>
        private ICommand InvokeCommand =>
            _invokeCommand ?? (_invokeCommand = new RelayCommand(_ => Invoke()));

        private void Invoke()
        {
            // Focus is taken before handlers run, so keyboard focus follows the invoked trigger.
            Focus();
            Invoked?.Invoke(this, EventArgs.Empty);
        }

        internal void InvokeFromAutomation()
        {
            Invoke();
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Supplying this peer type lets OnStateChanged find it and raise selection change
            // events.
            return new SelectableAutomationPeer(this);
        }
    }
}
