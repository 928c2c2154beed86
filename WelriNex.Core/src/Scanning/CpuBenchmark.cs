using System.Diagnostics;

namespace WelriNex.Core.Scanning;

/// <summary>
/// Benchmark de CPU: uma unidade fixa de trabalho inteiro e de ponto flutuante, repetida pelo
/// tempo pedido. Os pontos são unidades por segundo na mesma escala em um núcleo e em todos, então
/// multi ÷ single é o ganho multi-núcleo que a métrica do processador mostra.
/// </summary>
public static class CpuBenchmark {
    private static double _sink;

    /// <summary>Trabalho em uma thread pelo tempo pedido; devolve os pontos.</summary>
    public static double SingleThread(TimeSpan duration, CancellationToken ct)
        => Units(duration, ct) / duration.TotalSeconds;

    /// <summary>O mesmo trabalho em todos os processadores lógicos ao mesmo tempo.</summary>
    public static double MultiThread(TimeSpan duration, CancellationToken ct) {
        long[] counts = RunOnAll(duration, null, ct);
        return counts.Sum() / duration.TotalSeconds;
    }

    /// <summary>
    /// Mantém todos os processadores lógicos ocupados pelo tempo pedido; cerca de uma vez por
    /// segundo chama <paramref name="sample"/> com (segundos desde o início, throughput daquele
    /// segundo na escala do benchmark).
    /// </summary>
    public static void Stress(TimeSpan duration, Action<double, double> sample, CancellationToken ct)
        => RunOnAll(duration, sample, ct);

    private static long Units(TimeSpan duration, CancellationToken ct) {
        var clock = Stopwatch.StartNew();
        long units = 0;
        while (clock.Elapsed < duration) {
            ct.ThrowIfCancellationRequested();
            Work();
            units++;
        }
        return units;
    }

    private static long[] RunOnAll(TimeSpan duration, Action<double, double>? sample, CancellationToken ct) {
        int threads = Environment.ProcessorCount;
        var counts = new long[threads];
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var workers = Enumerable.Range(0, threads).Select(i => new Thread(() => {
            while (!stop.IsCancellationRequested) {
                Work();
                Interlocked.Increment(ref counts[i]);
            }
        }) { IsBackground = true }).ToList();

        var clock = Stopwatch.StartNew();
        workers.ForEach(w => w.Start());
        try {
            double lastSeconds = 0;
            long lastTotal = 0;
            while (clock.Elapsed < duration) {
                ct.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Min(1000, Math.Max(1, (duration - clock.Elapsed).TotalMilliseconds))));
                ct.ThrowIfCancellationRequested();
                double seconds = clock.Elapsed.TotalSeconds;
                long total = counts.Sum();
                if (sample is not null && seconds > lastSeconds)
                    sample(seconds, (total - lastTotal) / (seconds - lastSeconds));
                lastSeconds = seconds;
                lastTotal = total;
            }
        } finally {
            stop.Cancel();
            workers.ForEach(w => w.Join());
        }
        return counts;
    }

    /// <summary>Uma unidade fixa: mistura de inteiros (xorshift) e ponto flutuante (série).</summary>
    private static void Work() {
        ulong x = 88172645463325252UL;
        double acc = 0;
        for (int i = 1; i <= 20_000; i++) {
            x ^= x << 13;
            x ^= x >> 7;
            x ^= x << 17;
            acc += Math.Sqrt(i) / (1 + (x & 0xFF));
        }
        // Kept where the JIT must compute it, so the loop is never optimized away.
        Volatile.Write(ref _sink, acc + x);
    }
}
