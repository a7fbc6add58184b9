/*
 * Mouse variant of the XAML-defined GraphicBase controls.
 */
using System.Windows.Controls;

namespace CytaNia.TriggerPicker.Controls;

public partial class MouseGraphic : GraphicBase
{
    public MouseGraphic()
    {
        // Must run first in the constructor so the markup's elements exist.
        InitializeComponent();
    }
}
