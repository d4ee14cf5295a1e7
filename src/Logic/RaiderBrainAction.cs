/*
 * Lists four actions, Hunt through Despawn; Hunt, value 0, is the default.
 */
namespace ZaltaVel.Logic
{
    public enum RaiderBrainAction
    {
        Hunt,
        AvoidGarlic,
        Flee,
        Despawn
    }
}
