/*
 * A small double matrix addressed as [row, column]. It is created either as a 4×4 identity matrix
 * or by copying the cells of a Matrix2, whose cell text is parsed as invariant-culture numbers.
 * ToString flattens the values row by row into one space-separated string.
 */
using System;
using System.Globalization;
using System.Text;

namespace CadSync
{
    internal class Matrix
    {
        private int columns;
        private int rows;
        private double[,] values;

        public Matrix()
        {
            columns = 4;
            rows = 4;
            values = new double[rows, columns];
            SetIdentity();
        }

        public Matrix(Matrix2 source)
        {
            columns = source.RowCount();
            rows = source.Rows();
            values = new double[rows, columns];
            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    this[row, column] = Convert.ToDouble(source.GetCell(column, row).ToString().Trim(), CultureInfo.InvariantCulture);
                }
            }
        }

        public int Columns
        {
            get { return columns; }
        }

        /// <summary>
        /// Returns the same value as Columns.
        /// </summary>
        public int Width
        {
            get { return columns; }
        }

        /// <summary>
        /// Sets 1 where row equals column and 0 elsewhere. For a non-square size only the leading
        /// diagonal gets ones.
        /// </summary>
        private void SetIdentity()
        {
            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    if (column == row)
                    {
                        this[row, column] = 1d;
                    }
                    else
                    {
                        this[row, column] = 0d;
                    }
                }
            }
        }

        public double this[int row, int column]
        {
            get { return values[row, column]; }
            set { values[row, column] = value; }
        }

        /// <summary>
        /// Row-major order. The 4×4 identity prints as "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1". A space
        /// is added before every value except the first. Values use the current culture, unlike the
        /// invariant parsing in the copy constructor.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(200);
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(" ");
                    }
                    sb.Append(this[row, column].ToString());
                }
            }
            return sb.ToString();
        }
    }
}
