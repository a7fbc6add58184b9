/*
 * Code-behind for a GraphicBase control whose content is defined in XAML.
 */
using System.Windows.Controls;

namespace CytaNia.TriggerPicker.Controls;

public partial class ExtrasGraphic : GraphicBase
{
	public ExtrasGraphic()
	{
	    // Loads the XAML markup; named elements exist only after this call.
	    InitializeComponent();
	}
}
