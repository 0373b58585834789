/*
 * Presents every model under a group as one property target: reads combine the models' values, and
 * writes go out to each model under a single history entry.
 */
using System.Linq;
using Contracts;

namespace Visualizator
{
    class ModelGroupPropertyAccessor : ObjectWithMetaData, IModelPropertyAccessor
    {
        private readonly IModelGroup _modelGroup;

        public ModelGroupPropertyAccessor(IModelGroup modelGroup)
        {
            _modelGroup = modelGroup;
            _name = _modelGroup.FullPath;
            _title = _modelGroup.Title;
        }

        /// <summary>
        /// The one group entry is added before the writes. The per-model SetProperty calls then run
        /// with the history manager read-only, and the previous flag is restored afterwards so an
        /// outer read-only section stays read-only. A null value changes nothing.
        /// </summary>
        public override void SetProperty(string propertyName, object value)
        {
            var models = Storage.Instance.GetAllModels(_modelGroup);
            if (value == null) return;
            var historyManager = Visualizator.History.HistoryManager.Instance;
            var oldValue = GetProperty(propertyName);
            historyManager.Add(new Visualizator.History.PropertyChangedHistoryItem(this, propertyName, oldValue, value), true);
            var old_readonly = historyManager.ReadOnly;
            historyManager.ReadOnly = true;
            foreach (var model in models) model.SetProperty(propertyName, value);
            historyManager.ReadOnly = old_readonly;
        }

        /// <summary>
        /// Returns null for an empty group or when two plain values differ: 5, 5, 6 gives null
        /// while 5, 5, 5 gives 5. Groupable values are merged through GroupWith, and the first null
        /// met returns the value built so far.
        /// </summary>
        public object GetProperty(string propertyName)
        {
            var models = Storage.Instance.GetAllModels(_modelGroup);
            if (models.Count() == 0) return null;

            var result = models.First().GetProperty(propertyName);
            foreach (var property in models.Select(model => model.GetProperty(propertyName)))
            {
                if (property == null) return result;
                if (property is IAbleToGroup && result is IAbleToGroup)
                    result = (result as IAbleToGroup).GroupWith(property as IAbleToGroup);
                else if (!property.Equals(result)) return (null);
            }
            return result;
        }
    }
}
