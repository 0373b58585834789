/*
 * Translates mouse actions in both directions between two forms: the transformation controller's
 * generic actions together with a controller type (scene or light), and the configuration's
 * combined actions. Scene controllers map eight actions and light controllers map three; anything
 * else becomes None. The reverse mapping tries the light actions first. If none matches, it
 * reports the scene controller type, even when no action matches there either. For every pair the
 * forward method maps, the reverse returns the original action and type.
 */
namespace Visualizator
{
    internal static class MouseActionHelper
    {
        /// <summary>
        /// Example: Rotate with type Light gives RotateLight, and with type Scene gives
        /// RotateScene.
        /// </summary>
        public static Config.MouseAction TransformationControllerToConfig(this TransformationController.MouseAction action,
                                                                              TransformationController.Type controllerType)
        {
            if (controllerType == TransformationController.Type.Scene)
            {
                switch (action)
                {
                    case TransformationController.MouseAction.HitScene:
                        return Config.MouseAction.HitScene;
                    case TransformationController.MouseAction.ZoomZ:
                        return Config.MouseAction.ZoomZScene;
                    case TransformationController.MouseAction.ZoomY:
                        return Config.MouseAction.ZoomYScene;
                    case TransformationController.MouseAction.ZoomX:
                        return Config.MouseAction.ZoomXScene;
                    case TransformationController.MouseAction.Zoom:
                        return Config.MouseAction.ZoomScene;
                    case TransformationController.MouseAction.Rotate:
                        return Config.MouseAction.RotateScene;
                    case TransformationController.MouseAction.MovePerpendicular:
                        return Config.MouseAction.MoveScenePerpendicular;
                    case TransformationController.MouseAction.MoveParallel:
                        return Config.MouseAction.MoveSceneParallel;
                    // Scene actions with no config counterpart fall to None.
                    default:
                        return Config.MouseAction.None;
                }
            }
            // A light supports only rotation and the two moves, so zoom or hit on a light gives
            // None.
            if (controllerType == TransformationController.Type.Light)
            {
                switch (action)
                {
                    case TransformationController.MouseAction.Rotate:
                        return Config.MouseAction.RotateLight;
                    case TransformationController.MouseAction.MovePerpendicular:
                        return Config.MouseAction.MoveLightPerpendicular;
                    case TransformationController.MouseAction.MoveParallel:
                        return Config.MouseAction.MoveLightParallel;
                    default:
                        return Config.MouseAction.None;
                }
            }

            // Any other controller type has no config action.
            return Config.MouseAction.None;
        }


        /// <summary>
        /// Example: RotateLight gives Rotate with type Light, and RotateScene gives Rotate with
        /// type Scene.
        /// </summary>
        public static TransformationController.MouseAction ConfigToTransformationController(this Config.MouseAction mouseAction,
                                                                                           out TransformationController.Type
                                                                                               controllerType)
        {
            // Rotate and both moves exist for light and scene, so only the config value decides
            // the type. Light matches are returned right here.
            var act = mouseAction == Config.MouseAction.RotateLight
                          ? TransformationController.MouseAction.Rotate
                          : mouseAction == Config.MouseAction.MoveLightPerpendicular
                                ? TransformationController.MouseAction.MovePerpendicular
                                : mouseAction == Config.MouseAction.MoveLightParallel
                                      ? TransformationController.MouseAction.MoveParallel
                                      : TransformationController.MouseAction.None;
            // None here only means the action is not a light action. The scene chain below then
            // decides.
            if (act != TransformationController.MouseAction.None)
            {
                controllerType = TransformationController.Type.Light;
                return act;
            }

            // The eight scene actions map back one to one; for example, ZoomXScene gives ZoomX.
            act = mouseAction == Config.MouseAction.HitScene
                      ? TransformationController.MouseAction.HitScene
                      : mouseAction == Config.MouseAction.ZoomScene
                            ? TransformationController.MouseAction.Zoom
                            : mouseAction == Config.MouseAction.RotateScene
                                  ? TransformationController.MouseAction.Rotate
                                  : mouseAction == Config.MouseAction.MoveScenePerpendicular
                                        ? TransformationController.MouseAction.MovePerpendicular
                                        : mouseAction == Config.MouseAction.MoveSceneParallel
                                              ? TransformationController.MouseAction.MoveParallel
                                              : mouseAction == Config.MouseAction.ZoomZScene
                                                    ? TransformationController.MouseAction.ZoomZ
                                                    : mouseAction == Config.MouseAction.ZoomYScene
                                                          ? TransformationController.MouseAction.ZoomY
                                                          : mouseAction == Config.MouseAction.ZoomXScene
                                                                ? TransformationController.MouseAction.ZoomX
                                                                : TransformationController.MouseAction.None;
            // The type is Scene even when act is None, so an unmatched input returns (None,
            // Scene). Callers must test act, not the type.
            controllerType = TransformationController.Type.Scene;
            return act;
        }
    }
}
