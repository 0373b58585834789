/*
 * Enumerates object kinds: model, camera, light, model group and other.
 */
namespace Visualizator.History
{
    internal enum ObjectType
    {
        Model,
        Camera,
        Light,
        Other,
        ModelGroup,
    }
}
