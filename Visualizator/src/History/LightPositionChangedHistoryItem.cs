/*
 * Undoable history steps for lights: one for a point light's position and one for a directional
 * light's direction. Each stores the light's name with the values before and after. Undo and Redo
 * find the light by name, cast its Light to the expected type, write the stored value and then
 * select that name in the lights list box.
 */
using System;
using System.Windows.Media.Media3D;

namespace Visualizator.History
{
    [Serializable]
    public class LightPositionChangedHistoryItem : HistoryItem
    {
        private readonly string _lightName;
        private readonly Point3D _newPosition;
        private readonly Point3D _oldPosition;

        public LightPositionChangedHistoryItem(string lightName, Point3D oldPosition, Point3D newPosition)
        {
            _lightName = lightName;
            _oldPosition = oldPosition;
            _newPosition = newPosition;
        }

        public override string Title
        {
            // The light is looked up by name each time, so the title shows its current Title, or
            // its name once it is removed.
            get { return string.Format(Utils.GetUIString("historyLightPositionChanged"), Storage.Instance.GetLightByName(_lightName)?.Title ?? _lightName); }
        }

        /// <summary>
        /// The cast expects the named light to still be a PointLight; any other kind of light
        /// throws InvalidCastException.
        /// </summary>
        public override void Undo()
        {
            base.Undo();
            ((PointLight)Storage.Instance.GetLightByName(_lightName).Light).Position = _oldPosition;
            MainWindow.TheEngine.Window.lbLights.SelectedItem = _lightName;
        }

        public override void Redo()
        {
            base.Redo();
            ((PointLight)Storage.Instance.GetLightByName(_lightName).Light).Position = _newPosition;
            MainWindow.TheEngine.Window.lbLights.SelectedItem = _lightName;
        }
    }

    [Serializable]
    public class LightDirectionChangedHistoryItem : HistoryItem
    {
        private readonly string _lightName;
        private readonly Vector3D _newDirection;
        private readonly Vector3D _oldDirection;

        public LightDirectionChangedHistoryItem(string lightName, Vector3D oldDirection, Vector3D newDirection)
        {
            _lightName = lightName;
            _oldDirection = oldDirection;
            _newDirection = newDirection;
        }

        /// <summary>
        /// Uses the same UI string key as the position item, so both kinds of step read alike in
        /// the history list.
        /// </summary>
        public override string Title
        {
            get { return string.Format(Utils.GetUIString("historyLightPositionChanged"), Storage.Instance.GetLightByName(_lightName)?.Title ?? _lightName); }
        }

        /// <summary>
        /// The cast expects the named light to be a DirectionalLight.
        /// </summary>
        public override void Undo()
        {
            base.Undo();
            ((DirectionalLight)Storage.Instance.GetLightByName(_lightName).Light).Direction = _oldDirection;
            MainWindow.TheEngine.Window.lbLights.SelectedItem = _lightName;
        }

        public override void Redo()
        {
            base.Redo();
            ((DirectionalLight)Storage.Instance.GetLightByName(_lightName).Light).Direction = _newDirection;
            MainWindow.TheEngine.Window.lbLights.SelectedItem = _lightName;
        }
    }
}
