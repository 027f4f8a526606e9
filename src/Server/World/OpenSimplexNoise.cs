using System;

namespace Welremex.Noise
{
	/// <summary>
	/// Two-dimensional OpenSimplex noise: gradient noise over a triangular lattice, smooth, about -1 to 1.
	/// The lattice is found by stretching the plane so that its triangles become the halves of unit squares;
	/// every lattice point within a radius adds its gradient, weighted by (r² - d²)⁴.
	/// SetSeed picks the gradients; Evaluate only reads, so threads may share one instance.
	/// </summary>
	public class OpenSimplexNoise
	{
		// plane to square lattice: p + (p.x + p.y) * Stretch; back: s + (s.x + s.y) * Squish
		const double Stretch = -0.211324865405187; // (1 / sqrt(3) - 1) / 2
		const double Squish = 0.366025403784439; // (sqrt(3) - 1) / 2

		// squared reach of a lattice point: the length of a lattice edge
		const double RadiusSquared = 2.0;

		// brings the sum of the contributions to about -1 to 1
		const double Scale = 7.7;

		const int GradientCount = 16;

		static readonly double[] gradientsX = new double[GradientCount];
		static readonly double[] gradientsY = new double[GradientCount];

		readonly byte[] permutation = new byte[512];

		static OpenSimplexNoise()
		{
			// unit vectors spread evenly, none along an axis of the lattice
			for (int i = 0; i < GradientCount; i++)
			{
				double angle = (i + 0.5) * 2.0 * System.Math.PI / GradientCount;
				gradientsX[i] = System.Math.Cos(angle);
				gradientsY[i] = System.Math.Sin(angle);
			}
		}

		public OpenSimplexNoise()
		{
			SetSeed(0);
		}

		/// <summary>
		/// Shuffles the lattice's gradients from the seed; the same seed gives the same noise.
		/// </summary>
		public void SetSeed(int seed)
		{
			for (int i = 0; i < 256; i++)
			{
				permutation[i] = (byte)i;
			}
			ulong state = (ulong)(uint)seed * 0x9E3779B97F4A7C15UL + 0x2545F4914F6CDD1DUL;
			for (int i = 255; i > 0; i--)
			{
				state = state * 6364136223846793005UL + 1442695040888963407UL;
				int j = (int)((state >> 33) % (ulong)(i + 1));
				byte swap = permutation[i];
				permutation[i] = permutation[j];
				permutation[j] = swap;
			}
			for (int i = 0; i < 256; i++)
			{
				permutation[i + 256] = permutation[i];
			}
		}

		/// <summary>
		/// The noise at (x, y): continuous, changing over about one unit, between about -1 and 1.
		/// </summary>
		public float Evaluate(double x, double y)
		{
			double stretch = (x + y) * Stretch;
			double xs = x + stretch;
			double ys = y + stretch;
			int cellX = (int)System.Math.Floor(xs);
			int cellY = (int)System.Math.Floor(ys);

			// lattice points two cells away can still reach into this cell; farther ones cannot
			double sum = 0.0;
			for (int i = -1; i <= 2; i++)
			{
				for (int j = -1; j <= 2; j++)
				{
					int latticeX = cellX + i;
					int latticeY = cellY + j;
					double squish = (latticeX + latticeY) * Squish;
					double dx = x - (latticeX + squish);
					double dy = y - (latticeY + squish);
					double attenuation = RadiusSquared - dx * dx - dy * dy;
					if (attenuation > 0.0)
					{
						int gradient = permutation[permutation[latticeX & 255] + (latticeY & 255)] % GradientCount;
						attenuation *= attenuation;
						sum += attenuation * attenuation * (gradientsX[gradient] * dx + gradientsY[gradient] * dy);
					}
				}
			}
			return (float)(sum / Scale);
		}
	}
}
