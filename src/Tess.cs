namespace PotatoPainter;

/// <summary>
/// Tessellates one triangle the way the terrain's tessellation stage subdivides it. Each point is
/// given by its weights on the corners: U on corner 0, V on corner 1, and the rest on corner 2.
/// The arrays are reused from call to call and only grow.
/// </summary>
internal sealed class Tess
{
    /// <summary>The most steps an edge is cut into.</summary>
    internal const int MaxSteps = 64;

    internal float[] U = new float[3];
    internal float[] V = new float[3];
    internal int[] Index = new int[3];
    internal int NumPoints;
    internal int NumIndices;

    /// <summary>
    /// Cuts the triangle evenly into steps × steps smaller ones, the steps being the largest
    /// factor rounded up and kept within 1..64. Factors of 1 give the triangle itself.
    /// </summary>
    internal void TessellateTri(float edge0, float edge1, float edge2, float inside)
    {
        float most = System.Math.Max(System.Math.Max(edge0, edge1), System.Math.Max(edge2, inside));
        // NaN or anything below 1 gives a single step.
        int n = most > 1f ? (int)System.Math.Min(System.Math.Ceiling(most), MaxSteps) : 1;
        NumPoints = (n + 1) * (n + 2) / 2;
        NumIndices = 3 * n * n;
        if (U.Length < NumPoints) { U = new float[NumPoints]; V = new float[NumPoints]; }
        if (Index.Length < NumIndices) Index = new int[NumIndices];

        // Point (i, j) has i steps toward corner 0 and j toward corner 1. Row i starts after the
        // rows before it, which hold n + 1, n, ... points.
        int Id(int i, int j) => i * (n + 1) - i * (i - 1) / 2 + j;
        for (int i = 0; i <= n; i++)
            for (int j = 0; i + j <= n; j++)
            {
                U[Id(i, j)] = (float)i / n;
                V[Id(i, j)] = (float)j / n;
            }
        int k = 0;
        for (int i = 0; i < n; i++)
            for (int j = 0; i + j < n; j++)
            {
                Index[k++] = Id(i, j); Index[k++] = Id(i + 1, j); Index[k++] = Id(i, j + 1);
                if (i + j < n - 1)
                {
                    Index[k++] = Id(i + 1, j); Index[k++] = Id(i + 1, j + 1); Index[k++] = Id(i, j + 1);
                }
            }
    }
}
