/*
 * Stores a grid of StringBuilder cells and converts it to and from one space-separated string in
 * row-major order. Cells stay null until Initialize or ReadFromString fills them. The indexer
 * hands out the stored builder itself, so a caller that edits it changes the matrix in place. Size
 * is fixed by the constructor, and ReadFromString only accepts input with exactly Rows times Cols
 * values.
 */
using System;
using System.Text;

namespace PwbServerAddin.Base
{
  class Matrix
  {
    int _Rows;
    int _Cols;
    StringBuilder[,] _Elems;

    public Matrix(int rows, int cols)
    {
      _Rows = rows;
      _Cols = cols;

      _Elems = new StringBuilder[rows, cols];
    } // constructor


    public Int32 Rows
    {
      get { return _Rows; }
    }

    public Int32 Cols
    {
      get { return _Cols; }
    }

    /// <summary>
    /// Every cell gets its own StringBuilder, so editing one cell never changes another.
    /// </summary>
    public void Initialize(string value)
    {
      for (int i = 0; i < _Rows; i++)
      {
        for (int j = 0; j < _Cols; j++)
        {
          this[i, j] = new StringBuilder(value);
        }
      }
    } // Initialize


    public StringBuilder this[int row, int col]
    {
      get { return _Elems[row, col]; }
      set { _Elems[row, col] = value; }
    }


    /// <summary>
    /// Cells are joined row by row with single spaces, e.g. a 2x2 identity gives "1 0 0 1". The
    /// separator depends on output length, so empty leading cells add no space.
    /// </summary>
    public string WriteToString()
    {
      StringBuilder output = new StringBuilder(200);
      for (int x = 0; x < _Rows; x++)
      {
        for (int y = 0; y < _Cols; y++)
        {
          if (output.Length > 0)
            output.Append(" ");

          output.Append(this[x, y]);
        }
      }

      return output.ToString();
    }  // public string WriteToString()


    public void ReadFromString(string matrix, bool IsMultiQuantityRelationAllowed)
    {
      ArasUtilBase ArasUtilObj = new ArasUtilBase();
      if (ArasUtilObj.IsNullOrEmpty(matrix))
        throw new ArgumentException("Matrix.ReadFromString: not a valid parameter for a matrix with size " +
        "[" + _Rows.ToString() + "," + _Cols.ToString() + "]: " +
        "[" + matrix + "]");

      // Dropping empty entries lets repeated or leading spaces through, e.g. " 1  0 " reads as two
      // values.
      string[] splitted = matrix.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (splitted.Length != _Rows * _Cols)
        throw new ArgumentException("Matrix.ReadFromString: not a valid parameter for a matrix with size " +
        "[" + _Rows.ToString() + "," + _Cols.ToString() + "]: " +
        "[" + matrix + "]");

      int index = 0;
      for (int x = 0; x < _Rows; x++)
      {
        for (int y = 0; y < _Cols; y++)
        {
          string sValue = splitted[index];
          // Braces are stripped only when multi-quantity relations are not allowed and a value
          // both starts and ends with a brace. The trims remove every leading and trailing brace,
          // so "{{5}}" becomes "5", while "{5" is kept as is.
          if (!IsMultiQuantityRelationAllowed)
          {
            // remove { } characters
            if (sValue.StartsWith("{") && sValue.EndsWith("}"))
            {
              sValue = sValue.TrimStart(new char[] { '{' });
              sValue = sValue.TrimEnd(new char[] { '}' });
            }
          }

          this[x, y] = new StringBuilder(sValue);
          index++;
        }
      }
    } // public void ReadFromString(string matrix, bool IsMultiQuantityRelationAllowed)
  } // class Matrix
} // namespace PwbServerAddin.Base
