using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Belvalio.Core.Components;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;
using IODirectory = System.IO.Directory;

namespace Belvalio.Core.Vision;

/// <summary>
/// Image repair: cutting the background off a product photo and enlarging a small
/// picture. Both rely on the separate repair component.
/// </summary>
public static class RepairJobs
{
    // Ten minutes for one run of the repair component.
    private const int RunTimeout = 600_000;

    /// <summary>
    /// Enlarges a small picture for print, using the first upscaling model found in the
    /// repair component.
    /// </summary>
    public static string Upscale(string source, string dest)
    {
        // Throws before any output folder is created when the repair component is absent.
        string repair = ComponentStore.RequireEntry(ComponentIds.Repair);
        IODirectory.CreateDirectory(IOPath.GetDirectoryName(dest)!);

        // An empty name leaves out -n, so the runner picks its own default model.
        string model = GuessUpscaleModel();
        var arguments = new List<string> { "-i", source, "-o", dest };
        if (model.Length > 0)
        {
            arguments.AddRange(["-n", model]);
        }

        // The run is cut off after ten minutes.
        ProcessResult run = IsolatedProcess.Run(repair, arguments, timeout: RunTimeout);
        // A clean exit with no output file still counts as a failure.
        if (!run.Ok || !IOFile.Exists(dest))
        {
            throw new InvalidOperationException("变清晰失败。这台电脑可能没有可用的显卡组件。");
        }
        return dest;
    }

    public static string CutBackground(string source, string dest)
    {
        // The model is loaded anew on each call; nothing is cached between images.
        string model = ComponentStore.RequireFile(ComponentIds.Repair, "u2netp.onnx");
        const int size = 320;   // the model's input size

        using var runtime = new InferenceSession(model);
        using Image<Rgba32> original = Image.Load<Rgba32>(source);

        // The network takes a 320×320 RGB tensor, normalised per channel.
        var input = new DenseTensor<float>(new[] { 1, 3, size, size });
        // The resize ignores aspect ratio, so a wide photo is squeezed into the square input.
        using (Image<Rgba32> resized = original.Clone(context => context.Resize(size, size)))
        {
            resized.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < size; y++)
                {
                    Span<Rgba32> row = accessor.GetRowSpan(y);
                    for (int x = 0; x < size; x++)
                    {
                        // Each channel is scaled to 0..1, then shifted by a per-channel mean and
                        // divided by a deviation; the same constants must stay paired with this
                        // model.
                        input[0, 0, y, x] = (row[x].R / 255f - 0.485f) / 0.229f;
                        input[0, 1, y, x] = (row[x].G / 255f - 0.456f) / 0.224f;
                        input[0, 2, y, x] = (row[x].B / 255f - 0.406f) / 0.225f;
                    }
                }
            });
        }

        // The model is assumed to have a single input, whatever its name.
        string inputName = runtime.InputMetadata.Keys.First();
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> result =
            runtime.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, input) });
        // Only the first output is used as the mask, read as 1×1×320×320.
        Tensor<float> mask = result.First().AsTensor<float>();

        // Apply the mask at the original resolution rather than the model's 320.
        using Image<Rgba32> output = original.Clone();
        output.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < output.Height; y++)
            {
                Span<Rgba32> row = accessor.GetRowSpan(y);
                // Nearest-neighbour lookup into the mask: with a height of 1000, row 999 maps to
                // 999·320/1000 = 319. The clamp keeps the index inside 0..319.
                int maskY = Math.Clamp(y * size / output.Height, 0, size - 1);
                for (int x = 0; x < output.Width; x++)
                {
                    int maskX = Math.Clamp(x * size / output.Width, 0, size - 1);
                    // Pixels under 0.5 become fully transparent; the rest keep their original
                    // colour and alpha.
                    if (mask[0, 0, maskY, maskX] < 0.5f)
                    {
                        row[x] = new Rgba32(0, 0, 0, 0);
                    }
                }
            }
        });

        IODirectory.CreateDirectory(IOPath.GetDirectoryName(dest)!);
        // PNG keeps the alpha channel that the cut relies on.
        output.SaveAsPng(dest);
        return dest;
    }

    private static string GuessUpscaleModel()
    {
        // The first known model whose parameters are installed, in the models folder
        // or beside the runner; empty when none is.
        string home = ComponentStore.InstallDir(ComponentIds.Repair);
        // Candidates are tried in this order, and the first match wins.
        foreach (string candidate in new[] { "realesrgan-x4plus", "realesr-animevideov3-x4", "realesrgan-x4plus-anime" })
        {
            // The models subfolder is checked before the runner's own folder.
            if (IOFile.Exists(IOPath.Combine(home, "models", candidate + ".param")) ||
                IOFile.Exists(IOPath.Combine(home, candidate + ".param")))
            {
                return candidate;
            }
        }
        return "";
    }
}
