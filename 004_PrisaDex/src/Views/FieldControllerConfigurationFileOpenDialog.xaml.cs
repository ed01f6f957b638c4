using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrisaDex.Views
{
    public partial class FieldControllerConfigurationFileOpenDialog
    {
        public FieldControllerConfigurationFileOpenDialog()
        {
            InitializeComponent();
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void DataRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on a row selects and confirms it in one step.
            this.OpenButton_Click(sender, e);
        }

        private void DataRow_MouseEnter(object sender, MouseEventArgs e)
        {
            DataGridRow dataRow = (DataGridRow)sender;
            FieldControlConfiguration configuration = (FieldControlConfiguration)dataRow.Item;
            // Rows with no comment keep whatever tooltip they had, so a recycled row may show an
            // earlier row's comment.
            if (!string.IsNullOrEmpty(configuration.Comment))
            {
                dataRow.ToolTip = configuration.Comment;
            }
        }
    }
}
