/*
 * Undo record for adding a light: after the base handling, undo removes this same light instance
 * from storage and redo appends it again.
 */
using System;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class LightAddedHistoryItem : HistoryItem
    {
        private readonly ILightWithMetaData _light;

        public LightAddedHistoryItem(ILightWithMetaData light)
        {
            _light = light;
        }

        public override string Title
        {
            get { return "Light added " + _light.Title; } }

        public override void Undo() {
            base.Undo();
            Storage.Instance.Lights.Remove(_light);
        }

        public override void Redo() {
            base.Redo();
            Storage.Instance.Lights.Add(_light);
        }
    }
}
