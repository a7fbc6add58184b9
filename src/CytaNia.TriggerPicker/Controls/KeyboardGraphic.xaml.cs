/*
 * Keyboard variant of the XAML-defined GraphicBase controls.
 */
using System.Windows.Controls;

namespace CytaNia.TriggerPicker.Controls;

public partial class KeyboardGraphic : GraphicBase
{
    public KeyboardGraphic()
    {
        // Builds the visual tree from XAML before anything can use it.
        InitializeComponent();
    }
}
