/*
 * Selects one camera in the main window's camera list by a fixed index, and is enabled only while
 * that index exists.
 */
using System;
using System.Windows.Input;

namespace Visualizator
{
    class SwitchCameraCommand : ICommand
    {
        private readonly int _cameraIdx;
        private readonly MainWindow _mainWindow;

        public SwitchCameraCommand(MainWindow mainWindow, int cameraIdx)
        {
            _mainWindow = mainWindow;
            _cameraIdx = cameraIdx;
        }

        public void Execute(object parameter)
        {
            // The modulo wraps the index into range: index 5 with 3 cameras selects index 2.
            _mainWindow.lbCameras.SelectedIndex = _cameraIdx % _mainWindow.lbCameras.Items.Count;
        }

        public bool CanExecute(object parameter)
        {
            return _mainWindow.lbCameras.Items.Count > _cameraIdx;
        }

        public event EventHandler CanExecuteChanged;
    }
}
