/*
 * Four publish command kinds; Entity is the default value zero.
 */
namespace EltaVik.Publishing;

public enum EnumPublishCommandType
{
    Entity,
    Drawing,
    Children,
    Model3D,
}
