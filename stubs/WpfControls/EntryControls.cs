// Stand-in for the host's WpfControls assembly (not to be had): the entry controls that a dialog
// places, each a text box that the dialog's code-behind reaches.
using System.Windows.Controls;

namespace PrisaDex.WpfControls
{
    /// <summary>Entry of a field value with its units.</summary>
    public class FieldEntryUserControl : UserControl
    {
        public FieldEntryUserControl() => Content = FieldTextBox = new TextBox();

        public TextBox FieldTextBox { get; }
    }

    /// <summary>Entry of a value in some units (such as a rate).</summary>
    public class GenericUnitsEntryControl : UserControl
    {
        public GenericUnitsEntryControl() => Content = TextBox = new TextBox();

        public TextBox TextBox { get; }
    }
}
