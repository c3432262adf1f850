using Belvalio.Core.Components;
using Belvalio.Core.Vision;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Belvalio.Core.Tests;

/// <summary>The Repair tool's jobs through the "repair" component, installed from a local feed.</summary>
public sealed class RepairJobsTests : FeedSandbox, IAsyncLifetime
{
    /// <summary>
    /// The component with the runner's stand-in, a model parameter file for it to be named, and a
    /// stand-in for u2netp.onnx with its shapes, input [1,3,320,320] and output [1,1,320,320]:
    /// the sigmoid of the normalised channels' mean, high on a light subject, low on a dark ground.
    /// </summary>
    public Task InitializeAsync()
    {
        var model = TinyOnnx.Model(TinyOnnx.Value("input.1", 1, 3, 320, 320), TinyOnnx.Value("mask", 1, 1, 320, 320),
            [
                TinyOnnx.Node("ReduceMean", ["input.1"], "mean", TinyOnnx.Ints("axes", 1)),
                TinyOnnx.Node("Sigmoid", ["mean"], "mask"),
            ]);
        var u2netp = PathOf("u2netp.onnx");
        File.WriteAllBytes(u2netp, model);
        return Install(ComponentIds.Repair, "realesrgan-ncnn-vulkan",
            ("realesrgan-ncnn-vulkan", Path.Combine(AppContext.BaseDirectory, "stubs", "realesrgan-ncnn-vulkan")),
            ("u2netp.onnx", u2netp),
            ("models/realesrgan-x4plus.param", Write("x4plus.param")));
    }

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public void UpscaleMakesThePictureFourTimesAsLarge()
    {
        var source = PathOf("small.jpg");
        using (var img = new Image<Rgb24>(30, 20, new Rgb24(40, 160, 90))) img.SaveAsJpeg(source);

        var dest = RepairJobs.Upscale(source, PathOf("out", "small_清晰.jpg"));

        using var big = Image.Load<Rgb24>(dest);
        Assert.Equal((120, 80), (big.Width, big.Height));
        Assert.InRange(big[60, 40].G, 140, 180);
    }

    [Fact]
    public void CutBackgroundLeavesTheDarkGroundTransparent()
    {
        var source = PathOf("product.png");
        using (var img = new Image<Rgba32>(80, 60, new Rgba32(10, 10, 10)))
        {
            for (int y = 20; y < 40; y++)
                for (int x = 30; x < 50; x++)
                    img[x, y] = new Rgba32(250, 240, 230);
            img.SaveAsPng(source);
        }

        var dest = RepairJobs.CutBackground(source, PathOf("out", "product_抠底.png"));

        using var cut = Image.Load<Rgba32>(dest);
        Assert.Equal(new Rgba32(250, 240, 230, 255), cut[40, 30]);
        Assert.Equal(0, cut[5, 5].A);
        Assert.Equal(0, cut[75, 55].A);
    }
}
