/*
 * Combines placements stored as matrices whose upper-left 3x3 block is a rotation and whose column
 * 3 holds a translation, and builds identity matrices as text cells. Combine multiplies the two
 * rotations and carries the child's translation through the parent transform.
 */
using System.Text;

namespace CadSync
{
    class TransformOps
    {
        public Matrix2 CreateIdentity(int size)
        {
            // Every cell starts as "0" and the diagonal then becomes "1"; size 3 gives rows 1 0 0,
            // 0 1 0 and 0 0 1.
            Matrix2 identity = new Matrix2(size, size);
            identity.FillAll("0");
            for (int i = 0; i < size; i++)
            {
                identity.SetCell(i, i, new StringBuilder("1"));
            }
            return identity;
        }
        private Matrix MultiplyRotation(Matrix left, Matrix right)
        {
            Matrix result = new Matrix();
            int row = 0;
            int column = 0;

            column = 0;
            for (; column < 3; column++)
            {
                row = 0;
                for (; row < 3; row++)
                {
                    result[row, column] = (((left[row, 0]) * (right[0, column])) + ((left[row, 1]) * (right[1, column])) + ((left[row, 2]) * (right[2, column])));
                }
            }
            return result;
        }
        /// <summary>
        /// A point whose length is not 3 yields (0,0,0) instead of an exception.
        /// </summary>
        private double[] TransformPoint(Matrix transform, double[] point)
        {
            int row;
            double[] result = new double[3];

            if ((point.GetLength(0)) != 3)
            {
                return result;
            }
            for (row = 0; row < 3; row++)
            {
                result[row] = (((((transform[row, 0]) * (point[0])) + ((transform[row, 1]) * (point[1]))) + ((transform[row, 2]) * (point[2]))) + (transform[row, 3]));
            }
            return result;
        }
        private double[] GetTranslation(Matrix transform)
        {
            return new double[] { (transform[0, 3]), (transform[1, 3]), (transform[2, 3]) };
        }
        private void SetTranslation(Matrix transform, double[] translation)
        {
            transform[0, 3] = translation[0];
            transform[1, 3] = translation[1];
            transform[2, 3] = translation[2];
        }
        /// <summary>
        /// The result rotation is the parent rotation times the child rotation. Example: an
        /// unrotated parent with translation (10,0,0) and a child translation of (1,2,3) give a
        /// result translation of (11,2,3). Only rows 0 to 2, in columns 0 to 3, are written into
        /// the result.
        /// </summary>
        public Matrix Combine(Matrix parent, Matrix child)
        {
            Matrix result = this.MultiplyRotation(parent, child);
            double[] childTranslation = this.GetTranslation(child);
            double[] translation = this.TransformPoint(parent, childTranslation);
            this.SetTranslation(result, translation);
            return result;
        }
    }
}
