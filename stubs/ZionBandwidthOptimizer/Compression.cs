// Stand-in for ZionBandwidthOptimizer.Compression (CompressorInt, CompressorFloat): replacement, range
// compression of ints and quantization of floats to the fewest bits that hold the range.
using System;

namespace ZionBandwidthOptimizer.Compression {
    public class CompressorInt {
        internal readonly int min, max, bits;

        public CompressorInt(int min, int max) {
            this.min = min;
            this.max = max;
            bits = Bits.For((ulong)((long)max - min));
        }

        internal ulong Compress(int value) => (ulong)((long)Math.Clamp(value, min, max) - min);
        internal int Decompress(ulong raw) => (int)Math.Min((long)min + (long)raw, max);
    }

    public class CompressorFloat {
        internal readonly float min, max;
        internal readonly double precision; // as written (0.01f is 0.01, not 0.0099999998)
        internal readonly ulong steps;
        internal readonly int bits;

        public CompressorFloat(float min, float max, float precision) {
            this.min = min;
            this.max = max;
            this.precision = (double)(decimal)precision;
            steps = (ulong)Math.Ceiling(((double)max - min) / this.precision - 1e-6);
            bits = Bits.For(steps);
        }

        // NaN packs as min; values outside the range are clamped.
        internal ulong Compress(float value) {
            if (float.IsNaN(value)) return 0;
            double q = Math.Round(((double)value - min) / precision);
            return (ulong)Math.Clamp(q, 0, steps);
        }

        internal float Decompress(ulong raw) => (float)Math.Min(min + Math.Min(raw, steps) * precision, max);
    }

    static class Bits {
        // Bits needed for every value 0..maxValue.
        public static int For(ulong maxValue) {
            int n = 0;
            while (n < 64 && (maxValue >> n) != 0) n++;
            return n;
        }
    }
}
