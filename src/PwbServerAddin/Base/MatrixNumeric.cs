using System;
using System.Globalization;
using System.Text;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Holds a dense matrix of doubles, indexed as [col,row] through the indexer; the default form
    /// is a 4x4 unit matrix.
    /// </summary>
    internal class MatrixNumeric
    {
        int _Rows;
        int _Cols;
        double [,] _Elems;

        /// <summary>
        /// Default Constructor
        /// <remarks>This constructor creates a 4x4-Unit matrix</remarks>
        /// </summary>
        public MatrixNumeric()
        {
            _Rows = 4;
            _Cols = 4;

            // Storage is allocated as [cols, rows] to match the indexer's column-first order; for
            // the default 4x4 the order makes no difference.
            _Elems = new double[_Cols, _Rows];
            Initialize();
        }

        /// <summary>
        /// Constructor for a given matrix
        /// <remarks>This constructor copies the numeric values of the given matrix</remarks>
        /// </summary>
        /// <param name="matrix">source matrix</param>
        public MatrixNumeric(Matrix matrix)
        {
            _Rows = matrix.Rows;
            _Cols = matrix.Cols;

            _Elems = new double[_Cols, _Rows];

            for (int i = 0; i < _Rows; ++i)
            {
                for (int j = 0; j < _Cols; ++j)
                {
                    // The source is read as [row,col] and stored as [col,row], so this copy
                    // transposes. Each element goes through ToString and invariant parsing, so a
                    // text value such as "1.5" parses the same on any server culture, and a
                    // non-numeric one throws FormatException.
                    this[j,i] = Convert.ToDouble(matrix[i,j].ToString().Trim(), CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Rows of the martrix
        /// </summary>
        public int Rows
        {
            get { return _Rows; }
        }

        /// <summary>
        /// Cols of the matrix
        /// </summary>
        public int Cols
        {
            get { return _Cols; }
        }

        /// <summary>
        /// Creates a unit matrix
        /// </summary>
        void Initialize()
        {
            for (int i = 0; i < _Rows; ++i)
            {
                for (int j = 0; j < _Cols; ++j)
                {
                    if (i == j)
                        this[j,i] = 1;
                    else
                        this[j,i] = 0;
                }
            }
        }

        /// <summary>
        /// Matrixelements
        /// </summary>
        /// <param name="col"></param>
        /// <param name="row"></param>
        public double this[int col, int row]
        {
            get
            {
                return _Elems[col,row];
            }
            set
            {
                this._Elems[col,row] = value;
            }
        }

        /// <summary>
        /// Matrix as string
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(200);
            // Output runs column by column, space-separated, with the current culture's number
            // format; it is meant for the log, not for parsing back.
            for (int col = 0; col < _Cols; col++)
            {
                for (int row = 0; row < _Rows; row++)
                {
                    if (sb.Length > 0)
                        sb.Append(" ");
                    sb.Append(this[col,row].ToString());
                }
            }
            return sb.ToString();
        }
    }
}
