// STAND-IN: the product runs coreutils-run requests in the uutils coreutils WebAssembly build hosted
// in a browser; that host is not rebuilt here. This runner stands in for it by running the command
// with this machine's own /bin/sh and coreutils in a temporary folder that holds the request's files.
using System.Diagnostics;
using BrinoRex.AI.Runtime.Tools;

namespace BrinoRex.Stubs;

public sealed class ShellCoreutilsRunner : IBrinoRexCoreutilsRunner
{
    public async ValueTask<BrinoRexCoreutilsRunResult> RunAsync(BrinoRexCoreutilsRunRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var root = Directory.CreateTempSubdirectory("brinorex-coreutils-").FullName;
        try
        {
            foreach (var (path, text) in request.Files)
            {
                var fullPath = Path.GetFullPath(path, root);
                if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new ArgumentException($"The file path '{path}' leaves the workspace.", nameof(request));
                }

                Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                await File.WriteAllTextAsync(fullPath, text, cancellationToken).ConfigureAwait(false);
            }

            var start = new ProcessStartInfo("/bin/sh")
            {
                ArgumentList = { "-c", request.Command },
                WorkingDirectory = root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // "en-US" becomes "en_US.UTF-8"; a locale the machine lacks falls back to C.
            start.Environment["LC_ALL"] = request.Locale.Replace('-', '_') + ".UTF-8";

            using var process = Process.Start(start)!;
            using var stop = cancellationToken.Register(() =>
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                    // Already exited.
                }
            });
            var stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try
            {
                await process.StandardInput.WriteAsync(request.Stdin).ConfigureAwait(false);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The command exited without reading all of its input.
            }

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return new BrinoRexCoreutilsRunResult(process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
