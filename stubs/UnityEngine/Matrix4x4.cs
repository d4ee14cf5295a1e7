// Stand-in for the Unity engine: Matrix4x4, an affine transform (real maths), as Transform gives it.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        // Row-major: m[row, column].
        readonly float[,] m_m;

        Matrix4x4(float[,] m) { m_m = m; }

        /// <summary>
        /// A default Matrix4x4, with no array, reads as the identity here, unlike Unity, where a
        /// default Matrix4x4 is all zeros.
        /// </summary>
        float this[int row, int column] => m_m == null ? (row == column ? 1f : 0f) : m_m[row, column];

        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * new Vector3(s.x, 0f, 0f);
            Vector3 y = q * new Vector3(0f, s.y, 0f);
            Vector3 z = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4(new float[,]
            {
                { x.x, y.x, z.x, pos.x },
                { x.y, y.y, z.y, pos.y },
                { x.z, y.z, z.z, pos.z },
                { 0f, 0f, 0f, 1f }
            });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i, j] = sum;
                }
            return new Matrix4x4(r);
        }

        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(
            this[0, 0] * point.x + this[0, 1] * point.y + this[0, 2] * point.z + this[0, 3],
            this[1, 0] * point.x + this[1, 1] * point.y + this[1, 2] * point.z + this[1, 3],
            this[2, 0] * point.x + this[2, 1] * point.y + this[2, 2] * point.z + this[2, 3]);

        // The inverse of an affine transform: the inverse 3x3 part and the moved-back translation.
        public Matrix4x4 inverse
        {
            // Reads only the top three rows and takes the bottom row as 0 0 0 1, unlike Unity's
            // inverse, which inverts any 4x4 matrix.
            get
            {
                float a = this[0, 0], b = this[0, 1], c = this[0, 2];
                float d = this[1, 0], e = this[1, 1], f = this[1, 2];
                float g = this[2, 0], h = this[2, 1], i = this[2, 2];
                float det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                if (det == 0f) return new Matrix4x4(new float[4, 4]);
                float k = 1f / det;
                var r = new float[4, 4];
                r[0, 0] = (e * i - f * h) * k; r[0, 1] = (c * h - b * i) * k; r[0, 2] = (b * f - c * e) * k;
                r[1, 0] = (f * g - d * i) * k; r[1, 1] = (a * i - c * g) * k; r[1, 2] = (c * d - a * f) * k;
                r[2, 0] = (d * h - e * g) * k; r[2, 1] = (b * g - a * h) * k; r[2, 2] = (a * e - b * d) * k;
                for (int row = 0; row < 3; row++)
                    r[row, 3] = -(r[row, 0] * this[0, 3] + r[row, 1] * this[1, 3] + r[row, 2] * this[2, 3]);
                r[3, 3] = 1f;
                return new Matrix4x4(r);
            }
        }
    }
}
