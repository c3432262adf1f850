using Belvalio.Core.Components;
using Belvalio.Core.Files;
using Belvalio.Core.Vision;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvalio.Core.Tests;

/// <summary>What the Search tool finds: files, content, text in pictures, objects in pictures.</summary>
public sealed class SearchJobsTests : Sandbox
{
    private static readonly string TextPicture = Path.Combine(AppContext.BaseDirectory, "data", "text.png");

    /// <summary>The "ocr" component as the program installs it: the Chinese and English packs.</summary>
    private static void InstallOcr()
    {
        var dir = ComponentStore.InstallDir(ComponentIds.Ocr);
        Directory.CreateDirectory(dir);
        foreach (var pack in new[] { "chi_sim", "eng" })
            File.Copy(Path.Combine("/usr/share/tesseract-ocr/5/tessdata", pack + ".traineddata"), Path.Combine(dir, pack + ".traineddata"));
    }

    [Fact]
    public void OcrReadsTextForSearchAndAsParagraphs()
    {
        InstallOcr();
        using var ocr = new OcrSession();

        var text = ocr.ReadForSearch(TextPicture);
        Assert.True(SearchText.Hits(text, "invoice number 4711"), text);

        // A page over 2000 pixels on its long edge is scaled down before it is read.
        var big = PathOf("big.png");
        using (var img = Image.Load(TextPicture))
        {
            img.Mutate(c => c.Resize(img.Width * 3, img.Height * 3));
            img.SaveAsPng(big);
        }
        Assert.True(SearchText.Hits(ocr.ReadForSearch(big), "invoice number 4711"));

        var doc = ocr.Read(TextPicture);
        Assert.Equal(["The quick brown fox jumps over the lazy dog", "Invoice number 4711"], doc.Paragraphs);
    }

    [Fact]
    public void ContentHitsInTextAndWordShowASnippet()
    {
        Write("docs/notes.txt", "会议记录\n下周三提交合同编号 HX-2024-17 的盖章版本，别忘了。");
        Zip("docs/plan.docx", ("word/document.xml",
            "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
            "<w:p><w:r><w:t>项目计划</w:t></w:r></w:p><w:p><w:r><w:t>预算里包含合同编号 HX-2024-17 的尾款。</w:t></w:r></w:p></w:body></w:document>"));
        Write("docs/other.txt", "没有要找的词");

        var hits = FolderWalk.Files(PathOf("docs"), false)
            .Where(FileContent.CanRead)
            .Select(path => (Name: Path.GetFileName(path), Text: FileContent.Read(path) ?? ""))
            .Where(doc => SearchText.Hits(doc.Text, " hx-2024-17 "))
            .ToDictionary(doc => doc.Name, doc => SearchText.Snippet(doc.Text, "hx-2024-17", 6));

        Assert.Equal(2, hits.Count);
        Assert.Equal("…含合同编号 HX-2024-17 的尾款。", hits["plan.docx"]);
        Assert.Equal("…交合同编号 HX-2024-17 的盖章版本…", hits["notes.txt"]);
    }

    [Fact]
    public void TextLayoutJoinsLinesIntoParagraphs()
    {
        // Close lines join: Latin with a space, Chinese without.
        Assert.Equal(["quick brown fox", "第一行第二行"], TextLayout.Paragraphs([
            new OcrLine("quick brown", 0, 20, 10), new OcrLine("fox", 30, 50, 12),
            new OcrLine("第一行", 80, 100, 10), new OcrLine("第二行", 110, 130, 10)]));
        // A gap of 18 under 20-pixel lines breaks (18 > 17); a far indent breaks though the gap is small.
        Assert.Equal(["a", "b", "c"], TextLayout.Paragraphs([
            new OcrLine("a", 0, 20, 0), new OcrLine("b", 38, 58, 0), new OcrLine("c", 60, 80, 100)]));
        Assert.Equal(["a b"], TextLayout.Paragraphs([new OcrLine("b", 37, 57, 0), new OcrLine("a", 0, 20, 0), new OcrLine(" ", 20, 30, 0)]));
        // Without line boxes the plain text is split on blank lines.
        Assert.Equal(["one two", "三四"], TextLayout.ParagraphsFromPlain("one\r\ntwo\n\n\n三\n四\n"));
        Assert.Equal("one two\n\n三四", new OcrDocument { Paragraphs = ["one two", " ", "三四"] }.Plain);
    }

    /// <summary>
    /// A stand-in for yolov8n.onnx with YOLOv8's shapes, input [1,3,32,32] and output [1,84,1024]:
    /// each pixel is an anchor whose score for class 15 (猫) is its red minus its blue, every other
    /// class scores 0.
    /// </summary>
    private static void InstallDetectModel()
    {
        var weights = new float[84 * 3];
        weights[(4 + 15) * 3 + 0] = 1;
        weights[(4 + 15) * 3 + 2] = -1;
        var model = TinyOnnx.Model(TinyOnnx.Value("images", 1, 3, 32, 32), TinyOnnx.Value("output0", 1, 84, 1024),
            [
                TinyOnnx.Node("Reshape", ["images", "shape"], "pixels"),
                TinyOnnx.Node("MatMul", ["weights", "pixels"], "output0"),
            ],
            TinyOnnx.FloatTensor("weights", [84, 3], weights), TinyOnnx.Int64Tensor("shape", 1, 3, 1024));
        var dir = ComponentStore.InstallDir(ComponentIds.Detect);
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "yolov8n.onnx"), model);
    }

    private string Picture(string name, Rgb24 color)
    {
        var path = PathOf(name);
        using var img = new Image<Rgb24>(64, 64, color);
        img.SaveAsPng(path);
        return path;
    }

    [Fact]
    public void DetectionFindsTheAskedClassOnlyWhereItIs()
    {
        InstallDetectModel();
        var red = Picture("red.png", new Rgb24(255, 0, 0));
        var blue = Picture("blue.png", new Rgb24(0, 0, 255));
        var labels = DetectJobs.Labels();
        Assert.Equal(80, labels.Count);
        var wanted = DetectJobs.MatchClasses(labels, " 猫 ").ToHashSet();
        Assert.Equal([15], wanted);
        Assert.Empty(DetectJobs.MatchClasses(labels, " "));

        using var session = new DetectJobs.Session();
        Assert.Equal(["猫 100%"], session.Scan(red, labels, wanted));
        Assert.Empty(session.Scan(blue, labels, wanted));
        Assert.Empty(session.Scan(red, labels, new HashSet<int> { 0 }));
        Assert.Empty(session.Scan(red, labels, new HashSet<int>()));
    }
}
