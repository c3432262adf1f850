/*
 * Finds which object classes appear in an image, running locally. Labels supplies the class names,
 * either from the component's coco-zh.txt or from the built-in list. MatchClasses turns a search
 * text into class indexes. A Session loads the ONNX model once and answers Scan calls. Pass the
 * same labels list to MatchClasses and Scan, since the indexes in wanted point into it and into
 * the model's class outputs.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Belvalio.Core.Components;

namespace Belvalio.Core.Vision;

/// <summary>
/// Object detection, local. ONNX Runtime + YOLOv8n, 80 COCO classes.
/// </summary>
public static class DetectJobs
{
    // COCO class names, in the order the model outputs them.
    private static readonly string[] BuiltInLabels =
    {
        "人","自行车","汽车","摩托车","飞机","公交车","火车","卡车","船","红绿灯","消防栓","停止标志","停车计时器","长椅","鸟","猫","狗","马","羊","牛","大象","熊","斑马","长颈鹿","背包","伞","手提包","领带","行李箱","飞盘","滑雪板","单板滑雪","球","风筝","棒球棒","棒球手套","滑板","冲浪板","网球拍","瓶子","酒杯","杯子","叉子","刀","勺子","碗","香蕉","苹果","三明治","橙子","西兰花","胡萝卜","热狗","披萨","甜甜圈","蛋糕","椅子","沙发","盆栽","床","餐桌","马桶","电视","笔记本","鼠标","遥控器","键盘","手机","微波炉","烤箱","烤面包机","水槽","冰箱","书","时钟","花瓶","剪刀","泰迪熊","吹风机","牙刷"
    };

    /// <summary>
    /// The built-in names are returned when looking up or reading the file throws, or when it has
    /// fewer than 80 non-blank lines. A longer file is returned whole, though Scan reads only the
    /// first 80 classes.
    /// </summary>
    public static IReadOnlyList<string> Labels()
    {
        try
        {
            var file = ComponentStore.RequireFile(ComponentIds.Detect, "coco-zh.txt");
            var list = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (list.Count >= 80) return list;
        }
        catch { }
        return BuiltInLabels;
    }

    /// <summary>Substring match of the query into the class list.</summary>
    public static IReadOnlyList<int> MatchClasses(IReadOnlyList<string> labels, string query)
    {
        // A blank query matches nothing. Matching is by substring, so with the built-in list "车"
        // hits indexes 1, 2, 3, 5, 6, 7 and 12.
        var q = query.Trim();
        if (q.Length == 0) return Array.Empty<int>();
        var hits = new List<int>();
        for (int i = 0; i < labels.Count; i++)
            if (labels[i].Contains(q, StringComparison.OrdinalIgnoreCase)) hits.Add(i);
        return hits;
    }

    /// <summary>One detection session. Hold one per batch, not per image.</summary>
    public sealed class Session : IDisposable
    {
        private readonly InferenceSession _session;
        private readonly int _size;

        public Session()
        {
            var model = ComponentStore.RequireFile(ComponentIds.Detect, "yolov8n.onnx");
            using var options = new SessionOptions { IntraOpNumThreads = 1, InterOpNumThreads = 1 };
            _session = new InferenceSession(model, options);
            var input = _session.InputMetadata.Values.First();
            var dims = input.Dimensions;
            // The input size is the last dimension of the first input. A dynamic (non-positive) or
            // missing value falls back to 640, and the same number serves as both width and
            // height.
            _size = dims.Length >= 3 && dims[^1] > 0 ? (int)dims[^1] : 640;
        }

        /// <summary>
        /// Class names the image contains, confident ones only. <paramref name="wanted"/> is a
        /// set of class indexes; pass them all to get a general label.
        /// </summary>
        public IReadOnlyList<string> Scan(string imagePath, IReadOnlyList<string> labels, IReadOnlySet<int> wanted, float minScore = 0.5f)
        {
            if (wanted.Count == 0) return Array.Empty<string>();
            using var image = Image.Load<Rgb24>(imagePath);
            var tensor = Letterbox(image, _size);
            var inputName = _session.InputMetadata.Keys.First();
            using var results = _session.Run(new[] { NamedOnnxValue.CreateFromTensor(inputName, tensor) });
            // YOLOv8 output: [1, 84, 8400] (or [1, 8400, 84] in some exports). 84 = 4 box + 80 classes.
            var output = results[0].AsTensor<float>();
            // Best score per wanted class.
            var best = new Dictionary<int, float>();
            // For an output of [1, 84, 8400], 84 < 8400, so anchors = 8400 from the last
            // dimension. For [1, 8400, 84], it comes from the second-to-last dimension, giving
            // 8400 again.
            bool channelsFirst = output.Dimensions.Length == 3 && output.Dimensions[1] < output.Dimensions[2];
            int anchors = channelsFirst ? (int)output.Dimensions[2] : (int)output.Dimensions[^2];
            // This test sets the index order on its own. A second dimension of 128 or less is read
            // as the feature axis, giving output[0, c + 4, a]; otherwise scores are read as
            // output[0, a, c + 4].
            bool featuresFirst = output.Dimensions.Length == 3 && output.Dimensions[1] <= 128;
            // Capping at both the label count and 80 keeps labels[at] in range and stops reads
            // past the class channels.
            int classCount = Math.Min(labels.Count, 80);
            for (int a = 0; a < anchors; a++)
            {
                // find the top class for this anchor
                float top = 0; int at = -1;
                for (int c = 0; c < classCount; c++)
                {
                    // The + 4 skips the four box values that come before the class scores.
                    float score = featuresFirst ? output[0, c + 4, a] : output[0, a, c + 4];
                    if (score > top) { top = score; at = c; }
                }
                // Only each anchor's single top class counts, so a wanted class scoring second is
                // ignored even above minScore. at stays -1 when no score is above 0.
                if (at < 0 || top < minScore || !wanted.Contains(at)) continue;
                if (!best.TryGetValue(at, out var prev) || top > prev) best[at] = top;
            }
            // A best score of 0.874 becomes "label 87%", and results run from most to least
            // confident.
            return best.OrderByDescending(p => p.Value)
                       .Select(p => labels[p.Key] + " " + (int)Math.Round(p.Value * 100) + "%")
                       .ToList();
        }

        private static DenseTensor<float> Letterbox(Image<Rgb24> image, int size)
        {
            // For example, at size 640 a 1280×720 image gives scale = min(0.5, 0.889) = 0.5. That
            // resizes it to 640×360 with padX 0 and padY 140, centring it between two 140-row gray
            // bands.
            float scale = Math.Min((float)size / image.Width, (float)size / image.Height);
            // Max(1, ...) keeps a very thin image from rounding to a zero-sized resize.
            int nw = Math.Max(1, (int)Math.Round(image.Width * scale));
            int nh = Math.Max(1, (int)Math.Round(image.Height * scale));
            int padX = (size - nw) / 2, padY = (size - nh) / 2;
            using var resized = image.Clone(c => c.Resize(nw, nh));
            var tensor = new DenseTensor<float>(new[] { 1, 3, size, size });
            // YOLO pads with 114/255 gray.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // The whole tensor is filled with gray first, and the resized pixels then
                    // overwrite the centred region.
                    tensor[0, 0, y, x] = 114f / 255f;
                    tensor[0, 1, y, x] = 114f / 255f;
                    tensor[0, 2, y, x] = 114f / 255f;
                }
            resized.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < nh; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    int ty = y + padY;
                    for (int x = 0; x < nw; x++)
                    {
                        int tx = x + padX;
                        // The tensor holds separate R, G and B planes, with each value scaled from
                        // 0–255 to 0–1.
                        tensor[0, 0, ty, tx] = row[x].R / 255f;
                        tensor[0, 1, ty, tx] = row[x].G / 255f;
                        tensor[0, 2, ty, tx] = row[x].B / 255f;
                    }
                }
            });
            return tensor;
        }

        /// <summary>
        /// Releases the inference session; Scan must not be called after this.
        /// </summary>
        public void Dispose() => _session.Dispose();
    }
}
