using System.Windows.Input;

namespace PrisaDex.Interfaces
{
    public interface IFieldControllerConfigurationDialogService
    {
        ICommand Refresh { get; }
        string TeslameterName { get; set; }

        /// <summary>
        /// Returns false when the user cancels; the out value is then not meaningful.
        /// </summary>
        bool ImportDialog(object owner, out FieldControlConfiguration importedConfiguration);
        bool ExportDialog(object owner, FieldControlConfiguration configurationToExport);
        bool ShowDuplicateConfigurationsDialog(object owner);
    }
}
