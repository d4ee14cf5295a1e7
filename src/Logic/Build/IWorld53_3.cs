using System.Collections.Generic;

namespace ZaltaVel.Logic.Build
{
    /// <summary>The world a work-spot search reads: the things near a centre, the ground height and the water level.</summary>
    public interface IWorld53_3
    {
        IList<WorldThing53_3> Things(float x, float z, float radius);
        float Height(float x, float z);
        float WaterLevel { get; }
    }
}
