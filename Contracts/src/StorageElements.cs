using System.Windows.Media.Media3D;

namespace Contracts
{
    /// <summary>
    /// Gets both the old and the new camera. Either may be null.
    /// </summary>
    public delegate void SelectedCameraChangeHandler(ICameraWithMetaData oldCamera, ICameraWithMetaData newCamera);
    /// <summary>
    /// Which storage list an element belongs to.
    /// </summary>
    public enum ListType { Models, Lights, Cameras, Unknown };
    /// <summary>
    /// Gets the new scale vector.
    /// </summary>
    public delegate void ScaleChanged(Vector3D scale);
    /// <summary>
    /// Add mode used in the storage
    /// </summary>
    /// <param name="Replace">Always create a new element if one doesn't exist.</param>
    /// <param name="ReturnOld">Return old element intead of a new one.</param>
    /// <param name="ReturnOldCleared">Return old element intead of a new one, reset its previously set up meshes and related ui elements.</param>
    /// <param name="ThrowException">Throw an <see cref="ElementExistException"/> exception.</param>
    public enum AddModeIfExists { Replace, ReturnOld, ReturnOldCleared, ThrowException }
}
