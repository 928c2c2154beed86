using System.Diagnostics;

namespace WelriNex.Core.Scanning;

/// <summary>Banda de memória e teste de padrões sobre buffers bem maiores que os caches.</summary>
public static class MemoryBenchmark {
    private const int BufferMb = 256;

    /// <summary>Copia um buffer de 256 MB pelo tempo pedido; devolve GB/s (leitura + escrita).</summary>
    public static double Bandwidth(TimeSpan duration, CancellationToken ct) {
        var source = new byte[BufferMb * 1024 * 1024];
        var target = new byte[source.Length];
        var clock = Stopwatch.StartNew();
        long bytes = 0;
        do {
            ct.ThrowIfCancellationRequested();
            source.AsSpan().CopyTo(target);
            bytes += 2L * source.Length; // cada cópia lê e escreve o buffer inteiro
        } while (clock.Elapsed < duration);
        return bytes / clock.Elapsed.TotalSeconds / 1e9;
    }

    /// <summary>
    /// Preenche <paramref name="megabytes"/> MB com vários padrões de bits, lê cada um de volta e
    /// devolve quantas palavras não bateram; o progresso vai de 0 a 1.
    /// </summary>
    public static long PatternTest(int megabytes, IProgress<double>? progress, CancellationToken ct) {
        ulong[] patterns = [0x0000_0000_0000_0000, 0xFFFF_FFFF_FFFF_FFFF, 0x5555_5555_5555_5555,
            0xAAAA_AAAA_AAAA_AAAA, 0x0123_4567_89AB_CDEF];
        const int chunkWords = 1024 * 1024 / sizeof(ulong);
        var chunks = new ulong[Math.Max(1, megabytes)][];
        for (int i = 0; i < chunks.Length; i++) chunks[i] = new ulong[chunkWords];

        long errors = 0;
        for (int p = 0; p < patterns.Length; p++) {
            ulong pattern = patterns[p];
            foreach (ulong[] chunk in chunks) {
                ct.ThrowIfCancellationRequested();
                chunk.AsSpan().Fill(pattern);
            }
            foreach (ulong[] chunk in chunks) {
                foreach (ulong word in chunk) {
                    if (word != pattern) errors++;
                }
            }
            progress?.Report((p + 1.0) / patterns.Length);
        }
        return errors;
    }
}
