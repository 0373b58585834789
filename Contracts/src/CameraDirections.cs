/*
 * Enumerations naming the directions in which a camera can turn or move.
 */
using System.Windows.Media.Media3D;

namespace Contracts
{
    public enum RotateDirection { Left, Right, Up, Down, TiltLeft, TiltRight }
    public enum MoveDirection { Forward, Backward, Left, Right, Up, Down }
}
