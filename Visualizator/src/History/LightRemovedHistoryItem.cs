/*
 * Records the removal of a light for the history. Undo puts the stored light object back into the
 * storage's light list, and Redo removes it again by its name.
 */
using Contracts;

namespace Visualizator.History
{
    [System.Serializable]
    internal class LightRemovedHistoryItem : HistoryItem
    {
        private readonly ILightWithMetaData _light;

        public LightRemovedHistoryItem(ILightWithMetaData light)
        {
            _light = light;
        }

        public override string Title
        {
            get
            {
                return "Light removed " + _light.Title;
            }
        }

        public override void Undo()
        {
            base.Undo();
            Storage.Instance.Lights.Add(_light);
        }

        public override void Redo()
        {
            base.Redo();
            // Removal goes by name, not by the stored object.
            Storage.Instance.RemoveLightByName(_light.Name);
        }
    }
}
