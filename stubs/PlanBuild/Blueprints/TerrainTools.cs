// Stand-in for PlanBuild's terrain tools: the ground changes its tools and blueprints make, done as terrain
// operations of the zone's terrain.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PlanBuild.Blueprints
{
    public static class TerrainTools
    {
        /// <summary>Levels the ground around the point to the point's height.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LevelTerrain(Vector3 center, float radius, bool square)
        {
            Apply(center, new TerrainOp.Settings { m_level = true, m_levelRadius = radius, m_square = square });
        }

        /// <summary>Raises (or lowers, below zero) the ground around the point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RaiseTerrain(Vector3 center, float radius, float delta)
        {
            Apply(center, new TerrainOp.Settings { m_raise = true, m_raiseRadius = radius, m_levelOffset = delta });
        }

        /// <summary>Levels the ground around the point to the given height.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetTerrain(Vector3 center, float radius, float height)
        {
            Apply(new Vector3(center.x, height, center.z), new TerrainOp.Settings { m_level = true, m_levelRadius = radius });
        }

        /// <summary>A ramp: the ground levelled step by step from one point's height to the other's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SlopeTerrain(Vector3 from, Vector3 to, float width)
        {
            float step = Mathf.Max(0.5f, width / 2f);
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(from, to) / step));
            for (int i = 0; i <= steps; i++)
                Apply(from + (to - from) * ((float)i / steps), new TerrainOp.Settings { m_level = true, m_levelRadius = width / 2f });
        }

        /// <summary>Undoes the zone's ground changes within the radius.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetTerrain(Vector3 center, float radius)
        {
            TerrainComp comp = TerrainComp.FindTerrainCompiler(center);
            comp?.m_operations.RemoveAll(op => Utils.DistanceXZ(op.Key, center) <= radius);
        }

        /// <summary>Paints the ground around the point.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PaintTerrain(Vector3 center, float radius, TerrainModifier.PaintType paint)
        {
            Apply(center, new TerrainOp.Settings { m_paintCleared = true, m_paintRadius = radius, m_paintType = paint });
        }

        private static void Apply(Vector3 point, TerrainOp.Settings settings)
        {
            TerrainComp.FindTerrainCompiler(point)?.DoOperation(point, settings);
        }
    }
}
