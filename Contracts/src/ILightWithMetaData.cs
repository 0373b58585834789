using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Contracts
{
    /// <summary>
    /// Источник света с описанием
    /// </summary>
    public interface ILightWithMetaData : IObjectWithMetaData
    {
        /// <summary>
        /// The light's base color, before Brightness is applied.
        /// </summary>
        Color BaseColor { get; }

        /// <summary>
        /// Яркость источника света
        /// </summary>
        double Brightness { get; set; }

        /// <summary>
        /// The WPF light object placed in the scene.
        /// </summary>
        Light Light { get; }
    }
}
