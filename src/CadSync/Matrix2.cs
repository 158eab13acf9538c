/*
 * Stores a fixed-size grid of text cells, each a StringBuilder indexed by row then column, and
 * converts the grid to and from one space-separated string. ReadFromString and ToFlatString both
 * walk the cells in row-major order. A string written by one is therefore read back into the same
 * positions by the other, as long as no cell is empty or holds a space. FillAll and the identity
 * builder in TransformOps give every cell its own builder.
 */
using System;
using System.Text;

namespace CadSync
{
    class Matrix2
    {
        private int rowCount;
        private int columnCount;
        private StringBuilder[,] cells;
        public Matrix2(int rows, int columns)
        {
            rowCount = rows;
            columnCount = columns;
            // Cells stay null until FillAll, SetCell or ReadFromString assigns them, and the row
            // and column counts are fixed here.
            cells = new StringBuilder[rows, columns];
        }
        public int RowCount()
        {
            return rowCount;
        }
        public int Rows()
        {
            return rowCount;
        }

        public void FillAll(string value)
        {
            for (int row = 0; row < rowCount; row++)
            {
                for (int column = 0; column < columnCount; column++)
                {
                    // Each cell gets a fresh builder, so appending to one cell never changes
                    // another.
                    this.SetCell(row, column, new StringBuilder(value));
                }
            }
        }

        public StringBuilder GetCell(int row, int column)
        {
            return cells[row, column];
        }

        public void SetCell(int row, int column, StringBuilder value)
        {
            cells[row, column] = value;
        }

        public string ToFlatString()
        {
            StringBuilder result = new StringBuilder(200);

            for(int row = 0; row < rowCount; row++)
            {
                for(int column = 0; column < columnCount; column++)
                {
                    // The separator is added only once the output is non-empty, so a leading empty
                    // or null cell adds no space.
                    if (result.Length > 0)
                    {
                        result.Append(" ");
                    }
                    result.Append(this.GetCell(row, column));
                }
            }
            return result.ToString();
        }
        public void ReadFromString(string text, bool keepBraces)
        {
            ArasUtilities utilities = new ArasUtilities();
            if (utilities.IsNullOrEmpty(text))
            {
                throw new ArgumentException("Matrix.ReadFromString: not a valid parameter for a matrix with size [" + rowCount.ToString() + "," + columnCount.ToString() + "]: [" + text + "]");
            }
            // Empty entries are dropped, so runs of spaces count as one separator; a 2x3 matrix
            // given "1  2 3 4 5 6" gets 1 2 3 in row 0 and 4 5 6 in row 1.
            string[] values = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Both checks run before any cell is written, so a rejected string leaves the existing
            // cells untouched.
            if (values.Length != rowCount * columnCount)
            {
                throw new ArgumentException("Matrix.ReadFromString: not a valid parameter for a matrix with size [" + rowCount.ToString() + "," + columnCount.ToString() + "]: [" + text + "]");
            }
            int index = 0;
            for (int row = 0; row < rowCount; row++)
            {
                for (int column = 0; column < columnCount; column++)
                {
                    string value = values[index];
                    // Braces are stripped only when a token both starts and ends with one;
                    // TrimStart and TrimEnd remove repeated braces too, so "{{7}}" becomes "7"
                    // while "{7" is kept as it is.
                    if (!keepBraces && value.StartsWith("{") && value.EndsWith("}"))
                    {
                        value = value.TrimStart('{');
                        value = value.TrimEnd('}');
                    }
                    this.SetCell(row, column, new StringBuilder(value));
                    index++;
                }
            }
        }
    }
}
