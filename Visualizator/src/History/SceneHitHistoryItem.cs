/*
 * Records a change of the scene hit: a replacement, or a removal when no new hit is given. Undo
 * removes the new hit and brings back the old one by cloning it, and Redo does the reverse.
 */
namespace Visualizator.History
{
    [System.Serializable]
    internal class SceneHitHistoryItem : HistoryItem
    {
        public delegate void SetLastHit(Hit lastHit);

        private readonly string _modelName;
        private readonly Hit _newHit;
        private readonly Hit _oldHit;

        public SceneHitHistoryItem(Hit oldHit, Hit newHit = null, string modelName = null)
        {
            _oldHit = oldHit;
            _newHit = newHit;
            _modelName = modelName;
        }

        public override string Title
        {
            get
            {
                // A model name selects the formatted hit title; without one, the item is titled as
                // a hit removal.
                return _modelName != null ? string.Format(Utils.GetUIString("historyHitScene"), _modelName) : Utils.GetUIString("historyHitSceneRemoved");
            }
        }

        public override void Undo()
        {
            base.Undo();
            if (_newHit != null) _newHit.Remove();

            if (_oldHit != null) _oldHit.Clone();
        }

        public override void Redo()
        {
            base.Redo();
            if (_oldHit != null) _oldHit.Remove();
            if (_newHit != null) _newHit.Clone();
        }
    }
}
