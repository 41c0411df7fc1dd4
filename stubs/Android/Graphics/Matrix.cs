/*
 * Keeps an Android-style 3x3 matrix as nine floats and does its own arithmetic; ToSKMatrix hands
 * the same row-major values to Skia for drawing, and the SKMatrix constructor reads them back.
 */
using System;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>
    /// Android's 3x3 matrix, row-major [MSCALE_X, MSKEW_X, MTRANS_X, MSKEW_Y, MSCALE_Y, MTRANS_Y, MPERSP_0, MPERSP_1, MPERSP_2].
    /// Pre-operations give M' = M * other, post-operations give M' = other * M.
    /// </summary>
    public class Matrix
    {
        readonly float[] _v = new float[9];

        public Matrix()
        {
            SetIdentity(_v);
        }

        public Matrix(Matrix src)
        {
            if (src == null)
                SetIdentity(_v);
            else
                Array.Copy(src._v, _v, 9);
        }

        internal Matrix(SKMatrix m)
        {
            m.GetValues(_v);
        }

        internal SKMatrix ToSKMatrix()
        {
            return new SKMatrix(_v);
        }

        public void SetScale(float sx, float sy)
        {
            Load(sx, 0, 0, 0, sy, 0);
        }

        public void SetTranslate(float dx, float dy)
        {
            Load(1, 0, dx, 0, 1, dy);
        }

        public void SetRotate(float degrees)
        {
            SetRotate(degrees, 0, 0);
        }

        public void SetRotate(float degrees, float px, float py)
        {
            double rad = degrees * Math.PI / 180.0;
            float sin = SnapToZero(Math.Sin(rad));
            float cos = SnapToZero(Math.Cos(rad));
            // T(px,py) * R * T(-px,-py)
            Load(cos, -sin, sin * py + px - cos * px,
                 sin, cos, -sin * px + py - cos * py);
        }

        public bool PreScale(float sx, float sy)
        {
            Concat(_v, (float[])_v.Clone(), new float[] { sx, 0, 0, 0, sy, 0, 0, 0, 1 });
            return true;
        }

        public bool PostTranslate(float dx, float dy)
        {
            Concat(_v, new float[] { 1, 0, dx, 0, 1, dy, 0, 0, 1 }, (float[])_v.Clone());
            return true;
        }

        public bool PostConcat(Matrix other)
        {
            Concat(_v, (float[])other._v.Clone(), (float[])_v.Clone());
            return true;
        }

        /// <summary>Writes the inverse into dst (which may be this); false and dst untouched when singular.</summary>
        public bool Invert(Matrix dst)
        {
            float[] m = _v;
            double a = m[0], b = m[1], c = m[2], d = m[3], e = m[4], f = m[5], g = m[6], h = m[7], i = m[8];
            double c00 = e * i - f * h, c01 = f * g - d * i, c02 = d * h - e * g;
            double det = a * c00 + b * c01 + c * c02;
            if (det == 0 || double.IsNaN(det) || double.IsInfinity(det))
                return false;
            double s = 1.0 / det;
            float[] r =
            {
                (float)(c00 * s), (float)((c * h - b * i) * s), (float)((b * f - c * e) * s),
                (float)(c01 * s), (float)((a * i - c * g) * s), (float)((c * d - a * f) * s),
                (float)(c02 * s), (float)((b * g - a * h) * s), (float)((a * e - b * d) * s),
            };
            if (dst != null)
                for (int k = 0; k < 9; k++)
                    dst._v[k] = r[k] + 0f; // no -0
            return true;
        }

        public void GetValues(float[] values)
        {
            Array.Copy(_v, values, 9);
        }

        public void SetValues(float[] values)
        {
            Array.Copy(values, _v, 9);
        }

        /// <summary>Maps the (x, y) pairs of pts in place.</summary>
        public void MapPoints(float[] pts)
        {
            for (int k = 0; k + 1 < pts.Length; k += 2)
            {
                float x = pts[k], y = pts[k + 1];
                float w = _v[6] * x + _v[7] * y + _v[8];
                pts[k] = (_v[0] * x + _v[1] * y + _v[2]) / w;
                pts[k + 1] = (_v[3] * x + _v[4] * y + _v[5]) / w;
            }
        }

        void Load(float sx, float kx, float tx, float ky, float sy, float ty)
        {
            _v[0] = sx; _v[1] = kx; _v[2] = tx;
            _v[3] = ky; _v[4] = sy; _v[5] = ty;
            _v[6] = 0; _v[7] = 0; _v[8] = 1;
        }

        static void SetIdentity(float[] v)
        {
            Array.Clear(v);
            v[0] = v[4] = v[8] = 1;
        }

        // r = a * b (row-major)
        static void Concat(float[] r, float[] a, float[] b)
        {
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                    r[row * 3 + col] = a[row * 3] * b[col] + a[row * 3 + 1] * b[3 + col] + a[row * 3 + 2] * b[6 + col];
        }

        // As Skia does, sin/cos within 1/4096 of zero become exactly zero (so 90 degrees is exact).
        static float SnapToZero(double v)
        {
            return Math.Abs(v) <= 1.0 / 4096 ? 0f : (float)v;
        }
    }
}
