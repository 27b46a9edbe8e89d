using System.Buffers.Binary;

namespace FusePlayer.Services;

internal static partial class SkipperAudio
{
    private sealed partial class Spectrum
    {
        /// <summary>
        /// Below this mean power of the windowed samples (an amplitude of about 16 out of 32768) a
        /// frame counts as silence.
        /// </summary>
        private const double SilencePower = 100;
        /// <summary>
        /// The running band level keeps 7/8 of itself per frame, so it follows about the last half
        /// second.
        /// </summary>
        private const double LevelKeep = 7d / 8;
        private readonly double[] _lastPower = new double[BandEdges.Length - 1];

        /// <summary>
        /// Turns one frame of 1024 mono 16-bit little-endian samples into a fingerprint word, or 0
        /// for silence. Bit 31 (Valid) marks a sounding frame. The eleven band energies are taken
        /// over this frame and the one before, which keeps the bits steady when two copies of the
        /// same sound are cut half a hop apart. Bits 0 to 9 say whether the step between
        /// neighbouring bands is above its running level (_previous), bits 10 to 19 whether a band
        /// is louder than the next one up, and bits 20 to 30 whether a band is above its running
        /// level. After silence the running levels start again.
        /// </summary>
        internal uint Read(byte[] samples)
        {
            double power = 0;
            for (var index = 0; index < FrameSamples; index++)
            {
                var value = BinaryPrimitives.ReadInt16LittleEndian(samples.AsSpan(index * sizeof(short))) * Window[index];
                power += value * value;
                _real[Reversed[index]] = value;
                _imag[Reversed[index]] = 0;
            }
            if (power / FrameSamples < SilencePower)
            {
                _hasPrevious = false;
                return 0;
            }
            Transform();
            var bands = _previous.Length;
            Span<double> energy = stackalloc double[bands];
            for (var band = 0; band < bands; band++)
            {
                double sum = 0;
                for (var bin = BandEdges[band]; bin < BandEdges[band + 1]; bin++)
                    sum += _real[bin] * _real[bin] + _imag[bin] * _imag[bin];
                energy[band] = Math.Log(sum + (_hasPrevious ? _lastPower[band] : sum) + 1);
                _lastPower[band] = sum;
            }
            if (!_hasPrevious) energy.CopyTo(_previous);
            var frame = Valid;
            for (var band = 0; band < bands - 1; band++)
            {
                if (energy[band] - energy[band + 1] > _previous[band] - _previous[band + 1]) frame |= 1u << band;
                if (energy[band] > energy[band + 1]) frame |= 1u << (10 + band);
            }
            for (var band = 0; band < bands; band++)
            {
                if (energy[band] > _previous[band]) frame |= 1u << (20 + band);
                _previous[band] = _previous[band] * LevelKeep + energy[band] * (1 - LevelKeep);
            }
            _hasPrevious = true;
            return frame;
        }

        /// <summary>
        /// Radix-2 FFT in place over the bit-reversed samples Read has placed.
        /// </summary>
        private void Transform()
        {
            for (var size = 2; size <= FrameSamples; size <<= 1)
            {
                var half = size / 2;
                var step = FrameSamples / size;
                for (var start = 0; start < FrameSamples; start += size)
                    for (var offset = 0; offset < half; offset++)
                    {
                        var cos = Cos[offset * step];
                        var sin = Sin[offset * step];
                        var low = start + offset;
                        var high = low + half;
                        var real = _real[high] * cos - _imag[high] * sin;
                        var imag = _real[high] * sin + _imag[high] * cos;
                        _real[high] = _real[low] - real;
                        _imag[high] = _imag[low] - imag;
                        _real[low] += real;
                        _imag[low] += imag;
                    }
            }
        }
    }
}
