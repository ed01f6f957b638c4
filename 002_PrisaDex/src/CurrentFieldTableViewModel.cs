using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex
{
    /// <summary>
    /// Mirrors the calibration table one view model per row, in the same order, so an index here is
    /// the same row index in the model.
    /// </summary>
    public class CurrentFieldTableViewModel :
        ObservableCollectionWithItemChanged<
            CurrentFieldRowViewModel>
    {
        private readonly IUserPreferences userPreferences;

        public CurrentFieldTableViewModel(CurrentFieldTable currentFieldTable, IUserPreferences userPreferences)
        {
            this.userPreferences = userPreferences;
            Model = currentFieldTable;
            PopulateCollectionFromModel();
        }

        private void PopulateCollectionFromModel()
        {
            foreach (var row in Model)
            {
                // Each row gets a weak handler so edits bubble up as item changes on this
                // collection.
                Add(ModelRow2Row(row));
            }
        }

        public CurrentFieldTable Model { get; }

        public void AddRow()
        {
            // The model creates the row first, which keeps both lists the same length and order.
            var rowViewModel = new CurrentFieldRowViewModel(Model.AddRow(), userPreferences);
            rowViewModel.AddWeakPropertyChangedHandler(Row_PropertyChanged);
            Add(rowViewModel);
        }

        private void Row_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaiseItemChanged((CurrentFieldRowViewModel)sender);
        }

        public void SortByCurrentValues()
        {
            // The collection is emptied before the model reorders, then rebuilt from the sorted
            // model, so row view models are replaced, not moved.
            Clear();    // Collection screws up itself if we don't do this
            Model.SortByCurrentValues();
            PopulateCollectionFromModel();
        }

        public void RemoveRowAt(int index)
        {
            // Both lists must be removed at the same index; an index out of range throws here
            // before the model is touched.
            RemoveAt(index);
            Model.RemoveRowAt(index);
        }

        private CurrentFieldRowViewModel ModelRow2Row(CurrentFieldRow row)
        {
            var rowViewModel = new CurrentFieldRowViewModel(row, userPreferences);
            rowViewModel.AddWeakPropertyChangedHandler(Row_PropertyChanged);
            return rowViewModel;
        }
    }
}
