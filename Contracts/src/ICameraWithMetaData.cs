/*
 * Contract for a camera entry: the WPF camera with its position, transform, scale, selection and
 * movement permissions.
 */
using System.Windows.Media.Media3D;

namespace Contracts
{
    /// <summary>
    /// Камера с описанием
    /// </summary>
    public interface ICameraWithMetaData : IObjectWithMetaData
    {
        event ScaleChanged OnScaleChanged;

        ProjectionCamera Camera { get; set; }

        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }

        Transform3D Transform { get; set; }

        /// <summary>
        /// Read-only here. The storage's camera-adding methods take flags with the same names.
        /// </summary>
        bool RotationEnabled { get; }
        bool ZoomEnabled { get; }
        bool MoveInPerpendicularPlaneEnabled { get; }
        bool MoveInParallelPlaneEnabled { get; }

        bool Selected { get; set; }

        Vector3D Scale { get; set; }
    }
}
