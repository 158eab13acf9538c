/*
 * Builds identity matrices for Matrix and composes transforms stored in Auml.MatrixNumeric. Each
 * transform is read as a 3x3 block in columns 0 to 2 plus a translation in column 3.
 * mult_gis_matrix is the only public transform operation and chains the private helpers: it
 * multiplies the 3x3 blocks, transforms the second translation by the first matrix and writes the
 * result into the product.
 */
using System;
using System.Text;

namespace PwbServerAddin.Base
{
  class MatrixUtil
  {
    public Matrix GetIdentity(int dim)
    {
      Matrix identity = new Matrix(dim, dim);
      // Every cell starts as "0" before the diagonal is overwritten, so no cell is left null.
      identity.Initialize("0");

      for (int i = 0; i < dim; i++)
      {
        // set main diagonal to 1
        identity[i, i] = new StringBuilder("1");
      }

      return identity;
    } // GetIdentity


    private Auml.MatrixNumeric mult_3x3_matrix(Auml.MatrixNumeric matrix1, Auml.MatrixNumeric matrix2)
    {
      Auml.MatrixNumeric l_matrix = new Auml.MatrixNumeric();
      int i = 0; //Int32
      int j = 0; //Int32
      // Only the 3x3 block of the result is computed here, and translation column 3 is filled in
      // later by mult_gis_matrix.
      for (j = 0; j < (3); j++)
        for (i = 0; i < (3); i++)
          l_matrix[i, j] = matrix1[i, 0] * matrix2[0, j] + matrix1[i, 1] * matrix2[1, j] + matrix1[i, 2] * matrix2[2, j];
      return l_matrix;
    }

    private double[] mult_matrix_vector(Auml.MatrixNumeric matrix, double[] vector)
    {
      int i;
      double[] l_vector = new double[3];

      // Any vector whose length is not 3 yields the zero vector instead of an exception.
      if ((vector.GetLength(0)) != 3)
        return l_vector;

      // This applies the 3x3 block and then adds the matrix's own translation, i.e. it maps a
      // point, not a direction.
      for (i = 0; i < 3; i++)
        l_vector[i] = (matrix[i, 0]) * vector[0] +
                     (matrix[i, 1]) * vector[1] +
                     (matrix[i, 2]) * vector[2] +
                     (matrix[i, 3]);

      return l_vector;
    }

    private double[] get_matrix_translation(Auml.MatrixNumeric matrix)
    {
      return new double[] { (matrix[0, 3]), (matrix[1, 3]), (matrix[2, 3]) };
    }

    private void set_matrix_translation(Auml.MatrixNumeric matrix, double[] vec)
    {
      matrix[0, 3] = vec[0];
      matrix[1, 3] = vec[1];
      matrix[2, 3] = vec[2];
    }

    /// <summary>
    /// The result is A applied after B: the block is A3*B3 and the translation is A3*tB + tA. For
    /// example, A is a pure shift (1,0,0) and B is the identity with shift (0,2,0), giving a shift
    /// of (1,2,0).
    /// </summary>
    public Auml.MatrixNumeric mult_gis_matrix(Auml.MatrixNumeric matrix_a, Auml.MatrixNumeric matrix_b)
    {
      Auml.MatrixNumeric c = mult_3x3_matrix(matrix_a, matrix_b);
      double[] vec = get_matrix_translation(matrix_b);
      double[] l_vec = mult_matrix_vector(matrix_a, vec);
      set_matrix_translation(c, l_vec);

      return c;
    }
  }
}
