namespace ZaltaVel.Logic.Build
{
    // A prefab's shape: its role, its local extents, extra values and snap points.
    public sealed class Shape49
    {
        public string Name;
        public char Role;
        public V49 Min, Max;
        /// <summary>
        /// Extra and Snaps start as empty arrays rather than null.
        /// </summary>
        public double[] Extra = new double[0];
        public V49[] Snaps = new V49[0];
    }
}
