using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace WelriNex.Core.Scanning;

/// <summary>
/// Teste sequencial de disco: escreve e lê um arquivo temporário em blocos de 4 MiB a partir de
/// memória alinhada a 4096 bytes, sem passar pelo cache de páginas do sistema.
/// </summary>
public static class DiskBenchmark {
    // FILE_FLAG_NO_BUFFERING no Windows
    private static FileOptions NoBuffering => OperatingSystem.IsWindows()
        ? (FileOptions)0x2000_0000 : FileOptions.None;

    /// <summary>macOS: desativa o cache do arquivo com fcntl(F_NOCACHE).</summary>
    [DllImport("libc", SetLastError = true)] private static extern int fcntl(int fd, int cmd, int arg);

    private static void DisableCache(SafeFileHandle handle) {
        if (OperatingSystem.IsMacOS()) {
            _ = fcntl((int)handle.DangerousGetHandle(), 48 /* F_NOCACHE */, 1);
        }
    }

    /// <summary>Mede escrita e leitura sequenciais em MB/s; o arquivo temporário é apagado no fim.</summary>
    public static (double WriteMbs, double ReadMbs) Sequential(int megabytes, IProgress<double>? progress,
        CancellationToken ct) {
        string path = Path.Combine(Path.GetTempPath(), $"welrinex-disco-{Guid.NewGuid():N}.bin");
        const int block = 4 * 1024 * 1024;
        // Only whole 4 MiB blocks are used, at least one: 10 MB gives 2 blocks (8 MiB), and 0 or 3
        // MB still gives 1.
        int blocks = Math.Max(1, megabytes / 4);
        // buffer alinhado a 4096 bytes, exigido pela escrita sem buffer no Windows
        unsafe {
            var raw = (byte*)NativeMemory.AlignedAlloc(block, 4096);
            try {
                var span = new Span<byte>(raw, block);
                Random.Shared.NextBytes(span); // dados aleatórios, incompressíveis

                var clock = Stopwatch.StartNew();
                using (SafeFileHandle w = File.OpenHandle(path, FileMode.CreateNew, FileAccess.Write,
                           FileShare.None, FileOptions.WriteThrough | NoBuffering)) {
                    DisableCache(w);
                    for (int i = 0; i < blocks; i++) {
                        ct.ThrowIfCancellationRequested();
                        // The offset is computed in long because i * block in int would overflow
                        // once i reaches 512 (2 GiB).
                        RandomAccess.Write(w, span, i * (long)block); // escrita por posição
                        progress?.Report(0.5 * (i + 1) / blocks);
                    }
                    RandomAccess.FlushToDisk(w);
                }
                // The timer includes the flush, so this counts data handed to the disk rather than
                // queued. The 4.0 is MiB per block.
                double write = blocks * 4.0 / clock.Elapsed.TotalSeconds;

                clock.Restart();
                // leitura sem o cache de arquivos do SO
                using (SafeFileHandle r = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                           FileShare.None, NoBuffering)) {
                    DisableCache(r);
                    for (int i = 0; i < blocks; i++) {
                        ct.ThrowIfCancellationRequested();
                        // Reads reuse the same aligned buffer and overwrite the written pattern;
                        // the content is not compared.
                        RandomAccess.Read(r, span, i * (long)block);
                        progress?.Report(0.5 + 0.5 * (i + 1) / blocks);
                    }
                }
                double read = blocks * 4.0 / clock.Elapsed.TotalSeconds;
                return (write, read);
            } finally {
                NativeMemory.AlignedFree(raw);
                // This also runs on cancellation or failure. A delete error is swallowed so it
                // does not replace the result or the original exception.
                try { File.Delete(path); } catch (IOException) { }
            }
        }
    }
}
