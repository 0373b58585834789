/*
 * Undo record for loading a scene file: undo calls ResetAndInit on storage instead of removing
 * single items, and redo reloads from the probe's path. The title fills the localized
 * historyFileLoaded format with the file's name.
 */
using System;
using Contracts;

namespace Visualizator.History
{
    [Serializable]
    public class SceneLoadedHistoryItem : HistoryItem
    {
        private readonly FileProbe _fileProbe;

        public SceneLoadedHistoryItem(FileProbe fileProbe)
        {
            _fileProbe = fileProbe;
        }

        public override string Title
        {
            get { return String.Format(Utils.GetUIString("historyFileLoaded"), _fileProbe.NameExt); }
        }

        public override void Undo() {
            base.Undo();
            Storage.Instance.ResetAndInit();
        }

        public override void Redo() {
            base.Redo();
            Storage.Instance.LoadFromFile(_fileProbe.Path);
        }
    }
}
