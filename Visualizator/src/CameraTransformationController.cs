/*
 * Moves and turns a WPF camera held in an ICameraWithMetaData, obeying its enable flags, and logs
 * each applied change to the shared HistoryManager. Both methods build a local frame from the
 * camera's LookDirection and UpDirection plus their cross product, pick one axis by the requested
 * direction, change the camera in place, and then add a history item holding the before and after
 * values. A call refused by a flag returns early and logs nothing. The one instance is built
 * lazily by the nested creator class.
 */
using System;
using Contracts;
using Visualizator.History;
using System.Windows.Media.Media3D;

namespace Visualizator
{
    public class CameraTransformationController : ICameraTransformationController
    {
        /// <summary>
        /// The nested class's static constructor runs on first access, so the instance is created
        /// once on first use, and the CLR's type initialization makes that creation thread-safe.
        /// </summary>
        public static CameraTransformationController Instance { get { return CameraTransformationControllerCreator.Instance; } }

        #region ICameraTransformationController members

        /// <summary>
        /// Left/Right need MoveInParallelPlaneEnabled and Forward/Backward need
        /// MoveInPerpendicularPlaneEnabled; Up and Down pass both checks. The chosen axis is
        /// normalized, so distance is in world units: LookDirection (0,0,-5), Forward, distance 2
        /// moves Position by (0,0,-2).
        /// </summary>
        public void MoveCamera(Contracts.ICameraWithMetaData cameraWithMetaData, Contracts.MoveDirection direction, double distance)
        {
            if (!cameraWithMetaData.MoveInParallelPlaneEnabled && (direction == MoveDirection.Left || direction == MoveDirection.Right))
                return;

            if (!cameraWithMetaData.MoveInPerpendicularPlaneEnabled && (direction == MoveDirection.Forward || direction == MoveDirection.Backward))
                return;

            var camera = cameraWithMetaData.Camera;
            var directionVector = camera.LookDirection;
            var upDirection = camera.UpDirection;

            // With look (0,0,-1) and up (0,1,0) this gives (1,0,0), the camera's right side; that
            // is why Left negates it and Right uses it as is.
            var leftDirection = Vector3D.CrossProduct(directionVector, upDirection);
            Vector3D moveVector = default(Vector3D);

            switch (direction)
            {
                case MoveDirection.Backward:
                    {
                        // Vector3D is a struct, so normalizing this local copy leaves
                        // camera.LookDirection untouched.
                        directionVector.Normalize();
                        moveVector = -directionVector;
                    }
                    break;
                case MoveDirection.Forward:
                    {
                        directionVector.Normalize();
                        moveVector = directionVector;
                    }
                    break;
                case MoveDirection.Left:
                    {
                        leftDirection.Normalize();
                        moveVector = -leftDirection;
                    }
                    break;
                case MoveDirection.Right:
                    {
                        leftDirection.Normalize();
                        moveVector = leftDirection;
                    }
                    break;
                // Up moves along +UpDirection and Down along -UpDirection.
                case MoveDirection.Down:
                    {
                        upDirection.Normalize();
                        moveVector = -upDirection;
                    }
                    break;
                case MoveDirection.Up:
                    {
                        upDirection.Normalize();
                        moveVector = upDirection;
                    }
                    break;
            }

            // Captured before the move so the history item holds both endpoints.
            var prevPosition = camera.Position;
            camera.Position += moveVector * distance;

            HistoryManager.Instance.Add(new CameraMovedHistoryItem(cameraWithMetaData.Name, prevPosition, camera.Position, direction), true);
        }

        /// <summary>
        /// Turns only the camera's directions; the angle is in degrees, as AxisAngleRotation3D
        /// expects. If RotationEnabled is false nothing changes and nothing is logged.
        /// </summary>
        public void RotateCamera(Contracts.ICameraWithMetaData cameraWithMetaData, Contracts.RotateDirection direction, double angle)
        {
            if (!cameraWithMetaData.RotationEnabled)
                return;

            var camera = cameraWithMetaData.Camera;

            var directionVec = camera.LookDirection;
            var upDirection = camera.UpDirection;
            directionVec.Normalize();
            upDirection.Normalize();
            // Unit length only when look and up are perpendicular; otherwise the tilt axis is
            // shorter, although the rotation still uses only its direction.
            var rightVec = Vector3D.CrossProduct(directionVec, upDirection);

            var prevPosition = camera.Position;

            // An unmatched direction falls to the default case and keeps this identity transform,
            // so the camera stays the same but a history item is still added.
            var rotateTransf = new RotateTransform3D();
            switch (direction)
            {
                case RotateDirection.Left:
                    {
                        // Left and Right turn about the up axis, Down and Up roll about the look
                        // axis, TiltLeft and TiltRight tip about the right axis; the sign of the
                        // angle picks the way round.
                        rotateTransf = new RotateTransform3D(new AxisAngleRotation3D(upDirection, -angle), prevPosition);
                    }
                    break;

                case RotateDirection.Right:
                    {
                        rotateTransf = new RotateTransform3D(new AxisAngleRotation3D(upDirection, angle), prevPosition);
                    }
                    break;

                case RotateDirection.Down:
                    {
                        rotateTransf = new RotateTransform3D(new AxisAngleRotation3D(directionVec, angle), prevPosition);
                    }
                    break;

                case RotateDirection.Up:
                    {
                        rotateTransf = new RotateTransform3D(new AxisAngleRotation3D(directionVec, -angle), prevPosition);
                    }
                    break;

                case RotateDirection.TiltLeft:
                    {
                        rotateTransf = new RotateTransform3D(new AxisAngleRotation3D(rightVec, angle), prevPosition);
                    }
                    break;

                case RotateDirection.TiltRight:
                    {
                        rotateTransf = new RotateTransform3D(new AxisAngleRotation3D(rightVec, -angle), prevPosition);
                    }
                    break;
                default: break;
            }

            // Transforming a vector ignores the rotation center, so Position never moves.
            // LookDirection ends up unit length because it comes from the normalized copy, while
            // UpDirection is rotated from the camera's raw value and keeps its length;
            // LookDirection (0,0,-4) becomes length 1.
            camera.LookDirection = rotateTransf.Transform(directionVec);
            camera.UpDirection = rotateTransf.Transform(camera.UpDirection);


            // The "before" values logged are the normalized copies, not the camera's raw prior
            // vectors.
            HistoryManager.Instance.Add(new CameraRotatedHistoryItem(cameraWithMetaData.Name, directionVec, camera.LookDirection, upDirection, camera.UpDirection, direction), true);
        }

        #endregion

        #region inner classes

        /// <summary>
        /// Holds the single instance; it is private, so it can be reached only through the outer
        /// Instance property.
        /// </summary>
        private sealed class CameraTransformationControllerCreator
        {
            static CameraTransformationControllerCreator()
            {
                Instance = new CameraTransformationController();
            }

            public static CameraTransformationController Instance { get; private set; }
        }

        #endregion
    }
}
