// Stand-in for UnityEngine.Matrix4x4: a 4x4 transform matrix (column vectors, column-major index like Unity).
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        [InlineArray(16)]
        struct Cells
        {
            float _e0;
        }

        Cells _m;

        /// <summary>
        /// This indexer and TRS are internal here, while Unity's Matrix4x4 exposes both publicly.
        /// </summary>
        internal float this[int row, int column]
        {
            get => _m[row + column * 4];
            set => _m[row + column * 4] = value;
        }

        internal static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = new Matrix4x4();
            Vector3 r = q * new Vector3(s.x, 0f, 0f), u = q * new Vector3(0f, s.y, 0f), f = q * new Vector3(0f, 0f, s.z);
            m.SetColumn(0, r);
            m.SetColumn(1, u);
            m.SetColumn(2, f);
            m.SetColumn(3, pos);
            m[3, 3] = 1f;
            return m;
        }

        void SetColumn(int c, Vector3 v)
        {
            this[0, c] = v.x;
            this[1, c] = v.y;
            this[2, c] = v.z;
        }

        Vector3 Column(int c) => new Vector3(this[0, c], this[1, c], this[2, c]);

        public Quaternion rotation
        {
            get
            {
                Vector3 r = Column(0).normalized, u = Column(1).normalized, f = Column(2).normalized;
                if (Vector3.Dot(Vector3.Cross(r, u), f) < 0f)
                {
                    r = -r;
                }
                return Quaternion.FromBasis(r, u, f);
            }
        }

        // Gauss-Jordan with partial pivoting; a singular matrix gives the zero matrix, as in Unity.
        internal Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        a[i, j] = this[i, j];
                    }
                    a[i, i + 4] = 1.0;
                }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++)
                    {
                        if (Math.Abs(a[i, c]) > Math.Abs(a[p, c]))
                        {
                            p = i;
                        }
                    }
                    if (Math.Abs(a[p, c]) < 1e-20)
                    {
                        return new Matrix4x4();
                    }
                    for (int j = 0; j < 8; j++)
                    {
                        (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                    }
                    double inv = 1.0 / a[c, c];
                    for (int j = 0; j < 8; j++)
                    {
                        a[c, j] *= inv;
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        if (i != c && a[i, c] != 0.0)
                        {
                            double k = a[i, c];
                            for (int j = 0; j < 8; j++)
                            {
                                a[i, j] -= k * a[c, j];
                            }
                        }
                    }
                }
                var m = new Matrix4x4();
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        m[i, j] = (float)a[i, j + 4];
                    }
                }
                return m;
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            this[0, 0] * v.x + this[0, 1] * v.y + this[0, 2] * v.z,
            this[1, 0] * v.x + this[1, 1] * v.y + this[1, 2] * v.z,
            this[2, 0] * v.x + this[2, 1] * v.y + this[2, 2] * v.z);

        internal static Matrix4x4 Multiply(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    m[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
                }
            }
            return m;
        }
    }
}
