using System.Windows.Media.Media3D;

namespace Contracts
{
    /// <summary>
    /// Moves and rotates the cameras kept in the storage.
    /// </summary>
    public interface ICameraTransformationController
    {
        /// <summary>
        /// Перемещает камеру относительно координатных осей
        /// </summary>
        /// <param name="cameraWithMetaData">Камера, куда нужно переместится</param>
        /// <param name="direction">Направление движения</param>
        /// <param name="distance">Расстояние, на которое нужно переместится</param>
        void MoveCamera(ICameraWithMetaData cameraWithMetaData, MoveDirection direction, double distance);

        /// <summary>
        /// Поворачивает камеру
        /// </summary>
        /// <param name="cameraWithMetaData">Камера, которую нужно развернуть</param>
        /// <param name="direction">Направление поворота</param>
        /// <param name="angle">Угол поворота</param>
        void RotateCamera(ICameraWithMetaData cameraWithMetaData, RotateDirection direction, double angle);
    }
}
