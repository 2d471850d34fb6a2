// Stand-in for the external stress programs that the stress tests start (linpack_xeon64.exe for
// the CPU and memory tests, GraphicsStressTest.exe for the graphics test), which are not in this
// tree. It solves dense linear systems, one a thread, until it is stopped; its one argument, where
// given, names the input data file the CPU test writes, which it prints.
using System;
using System.IO;
using System.Threading;

namespace StressProgram
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length > 0 && File.Exists(args[0]))
            {
                Console.WriteLine(File.ReadAllText(args[0]));
            }

            int threads;
            if (!int.TryParse(Environment.GetEnvironmentVariable("OMP_NUM_THREADS"), out threads) || threads < 1)
            {
                threads = Environment.ProcessorCount;
            }

            for (int i = 0; i < threads; i++)
            {
                new Thread(Solve) { IsBackground = true }.Start(i);
            }

            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Solves a random diagonally dominant system by Gaussian elimination, over and over.
        /// </summary>
        private static void Solve(object seed)
        {
            const int Size = 200;
            var random = new Random((int)seed);
            while (true)
            {
                var a = new double[Size, Size + 1];
                for (int row = 0; row < Size; row++)
                {
                    for (int column = 0; column <= Size; column++)
                    {
                        a[row, column] = random.NextDouble() + (row == column ? Size : 0);
                    }
                }

                for (int pivot = 0; pivot < Size; pivot++)
                {
                    for (int row = pivot + 1; row < Size; row++)
                    {
                        double factor = a[row, pivot] / a[pivot, pivot];
                        for (int column = pivot; column <= Size; column++)
                        {
                            a[row, column] -= factor * a[pivot, column];
                        }
                    }
                }
            }
        }
    }
}
