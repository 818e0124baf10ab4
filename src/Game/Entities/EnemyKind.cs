/*
 * Lists the five enemy kinds as named enum values.
 */
namespace MissileCommand.Game.Entities;

public enum EnemyKind
{
    Icbm,
    Mirv,
    SmartBomb,
    Bomber,
    Satellite
}
