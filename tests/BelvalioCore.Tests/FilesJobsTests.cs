using Belvalio.Core.Files;

namespace Belvalio.Core.Tests;

/// <summary>The Files tool's jobs, each run the way FilesToolView runs it, then undone.</summary>
public sealed class FilesJobsTests : Sandbox
{
    private static string Undo()
    {
        var job = UndoStore.Latest();
        Assert.NotNull(job);
        return UndoStore.Restore(job!);
    }

    [Fact]
    public void ScanningListsFilesWithOrWithoutSubfolders()
    {
        Write("top/a.jpg");
        Write("top/b.txt");
        Write("top/sub/deeper/c.png");
        var top = PathOf("top");

        var flat = FileScanner.FromPaths([top], false, "all");
        Assert.Equal(["a.jpg", "b.txt"], flat.Select(f => f.Name));
        Assert.All(flat, f => Assert.Equal("本层", f.LocationLabel));

        var deep = FileScanner.FromPaths([top, PathOf("top", "b.txt")], true, "image");
        Assert.Equal(["a.jpg", "c.png"], deep.Select(f => f.Name));
        Assert.Equal(Path.Combine("sub", "deeper"), deep[1].LocationLabel);
    }

    [Fact]
    public void BuildNameChangesTheStemAndKeepsTheExtension()
    {
        var path = Write("n/Draft Report.TXT");
        File.SetLastWriteTime(path, new DateTime(2024, 3, 9, 10, 0, 0));
        var file = FileScanner.FromPaths([path], false, "all").Single();
        string Name(RenameRule rule, int index = 0) => RenameEngine.BuildName(file, rule, index);

        Assert.Equal("Report.TXT", Name(new RenameRule { DeleteText = "Draft " }));
        Assert.Equal("Draft Memo.TXT", Name(new RenameRule { ReplaceFrom = "Report", ReplaceTo = "Memo" }));
        Assert.Equal("DRAFT REPORT.TXT", Name(new RenameRule { CaseMode = NameCaseMode.Upper }));
        Assert.Equal("draft report.TXT", Name(RenameRule.LowerCase()));
        Assert.Equal("20240309_Draft Report.TXT", Name(RenameRule.DateThenName()));
        Assert.Equal("Draft Report_005.TXT", Name(new RenameRule { UseSequence = true, SequenceBeforeName = false, SequenceDigits = 3 }, 4));
        Assert.Equal("未命名.TXT", Name(new RenameRule { ReplaceFrom = "Draft Report", ReplaceTo = " ." }));
    }

    [Fact]
    public void UndoNeverMovesOverAFileThatNowStandsInItsPlace()
    {
        var a = Write("u/a.txt", "old a");
        Write("u/b.txt");
        RenameEngine.Apply(RenameEngine.Preview(FileScanner.FromPaths([PathOf("u")], false, "all"), new RenameRule { Prefix = "x_" }));
        File.WriteAllText(a, "new a");

        Assert.Equal("还原 1 项，1 项没能还原。", Undo());
        Assert.Equal(("new a", "old a"), (File.ReadAllText(a), File.ReadAllText(PathOf("u", "x_a.txt"))));
        Assert.True(File.Exists(PathOf("u", "b.txt")));
        Assert.Null(UndoStore.Latest());
    }

    [Fact]
    public void RenamePreviewMarksClashesThenApplyIsUndone()
    {
        var a = Write("r/a.txt");
        var b = Write("r/b.txt");
        Write("r/x_a.txt");
        Write("r/keep.md");
        var files = FileScanner.FromPaths([PathOf("r")], false, "all");

        var plans = RenameEngine.Preview(files, new RenameRule { Prefix = "x_" });
        Assert.Equal(["目标已存在", "可改名", "可改名", "可改名"], plans.Select(p => p.Status));

        var same = RenameEngine.Preview(files, new RenameRule { ReplaceFrom = "a", ReplaceTo = "b" });
        Assert.Equal("名单里重名", same.Single(p => p.Source.Name == "a.txt").Status);
        Assert.Equal("无变化", RenameEngine.Preview(files, new RenameRule()).First().Status);
        var folder = FileEntry.FromDirectory(Directory.CreateDirectory(PathOf("r", "keep")).FullName, PathOf("r"));
        Assert.Equal("目标已存在", RenameEngine.Preview([folder], new RenameRule { Suffix = ".md" }).Single().Status);

        var job = RenameEngine.Apply(plans);
        Assert.Equal(3, job.Items.Count);
        Assert.True(File.Exists(PathOf("r", "x_b.txt")) && File.Exists(a));
        Assert.False(File.Exists(b));

        Assert.Equal("已还原 3 项。", Undo());
        Assert.True(File.Exists(a) && File.Exists(b) && !File.Exists(PathOf("r", "x_b.txt")));
    }

    [Fact]
    public void RenameThatFailsHalfwayStillSavesTheMovesDone()
    {
        var a = Write("r/a.txt");
        Write("r/b.txt");
        var plans = RenameEngine.Preview(FileScanner.FromPaths([PathOf("r")], false, "all"), new RenameRule { Suffix = "_1" });
        Directory.CreateDirectory(PathOf("r", "b_1.txt")); // the second target is taken after the preview

        Assert.ThrowsAny<IOException>(() => RenameEngine.Apply(plans));
        Assert.True(File.Exists(PathOf("r", "a_1.txt")));

        Assert.Equal("已还原 1 项。", Undo());
        Assert.True(File.Exists(a));
    }

    [Fact]
    public void ExportWritesTheChosenColumns()
    {
        Write("e/plain.txt", "12345");
        Write("e/sub/with, comma \"q\".txt");
        var files = FileScanner.FromPaths([PathOf("e")], true, "all");

        var csv = PathOf("list.csv");
        ListExport.WriteCsv(csv, files, ExportField.Name | ExportField.Location | ExportField.Size);
        var lines = File.ReadAllLines(csv);
        // One byte order mark, then 文 (E6 96 87).
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, 0xE6 }, File.ReadAllBytes(csv)[..4]);
        Assert.Equal(["文件名,相对位置,大小", "plain.txt,本层,5 B", "\"with, comma \"\"q\"\".txt\",sub,1 B"], lines);

        var xls = PathOf("list.xls");
        ListExport.WriteExcel(xls, files, ExportField.FullPath | ExportField.Extension);
        var xml = File.ReadAllText(xls);
        Assert.Contains("<Row><Cell><Data ss:Type=\"String\">完整路径</Data></Cell><Cell><Data ss:Type=\"String\">扩展名</Data></Cell></Row>", xml);
        Assert.Contains("with, comma &quot;q&quot;.txt</Data></Cell><Cell><Data ss:Type=\"String\">.txt</Data>", xml);
        Assert.Equal(2, xml.Split("<Column ").Length - 1);
    }

    [Fact]
    public void FoldersFromAListAreMadeAndUndoneWhileEmpty()
    {
        var dest = PathOf("made");
        Directory.CreateDirectory(Path.Combine(dest, "已有"));
        var names = FolderFactory.ParseNames("甲\r\n\r\n  乙  \nbad/name\n已有\n..\n", out var skipped);
        Assert.Equal(["甲", "乙", "已有"], names);
        Assert.Equal(2, skipped);

        var result = FolderFactory.Create(dest, names, alsoEmptyTxt: true);
        Assert.Equal(new FolderCreateResult(2, 1, 0), result);
        Assert.Equal(0, new FileInfo(Path.Combine(dest, "甲", "甲.txt")).Length);
        Assert.False(File.Exists(Path.Combine(dest, "已有", "已有.txt")));

        File.WriteAllText(Path.Combine(dest, "乙", "乙.txt"), "notes");
        Undo();
        Assert.False(Directory.Exists(Path.Combine(dest, "甲")));
        Assert.True(File.Exists(Path.Combine(dest, "乙", "乙.txt")));
        Assert.True(Directory.Exists(Path.Combine(dest, "已有")));
    }

    [Fact]
    public void NameListsAreRecognisedAndSequencesNumbered()
    {
        Assert.True(FolderFactory.LooksLikeTextList("张三\r\n李四\n"));
        Assert.False(FolderFactory.LooksLikeTextList("PNG\0\u0001"));
        Assert.False(FolderFactory.LooksLikeTextList(new string('字', 300)));
        Assert.Equal(["第09", "第10", "第11"], FolderFactory.SequenceNames("第", 9, 3, 2));
    }

    [Fact]
    public void DuplicatesAreGroupedMovedAndUndone()
    {
        Write("d/one.txt", "same");
        Write("d/sub/two.txt", "same");
        Write("d/other.txt", "diff");
        Write("extras/one.txt", "taken");
        var groups = DuplicateFinder.Find(FileScanner.FromPaths([PathOf("d")], true, "all"));
        var group = Assert.Single(groups);
        Assert.Equal(["one.txt", "two.txt"], group.Files.Select(f => f.Name));

        var job = DuplicateFinder.MoveExtras(group.Files.Take(1).ToList(), PathOf("extras"));
        Assert.Equal(PathOf("extras", "one (2).txt"), job.Items.Single().From);
        Assert.False(File.Exists(PathOf("d", "one.txt")));

        Undo();
        Assert.Equal("same", File.ReadAllText(PathOf("d", "one.txt")));
    }

    [Fact]
    public void EmptyFoldersAreFoundDeletedAndUndone()
    {
        Directory.CreateDirectory(PathOf("root", "a", "b"));
        Directory.CreateDirectory(PathOf("root", "c"));
        Write("root/full/x.txt");
        var found = EmptyFolderCleaner.Find(PathOf("root"));
        Assert.Equal([PathOf("root", "a", "b"), PathOf("root", "c")], found);

        var job = EmptyFolderCleaner.Delete(found);
        Assert.Equal(2, job.Items.Count);
        Assert.False(Directory.Exists(PathOf("root", "c")));

        Undo();
        Assert.True(Directory.Exists(PathOf("root", "a", "b")) && Directory.Exists(PathOf("root", "c")));
    }

    [Fact]
    public void FileTimesAreSetAndUndone()
    {
        var path = Write("t/a.txt");
        var before = new DateTime(2020, 5, 6, 7, 8, 9);
        File.SetLastWriteTime(path, before);
        var stamp = new DateTime(2024, 1, 2, 3, 4, 5);

        var job = TimeStampEditor.Apply(FileScanner.FromPaths([path], false, "all"), stamp);
        Assert.Single(job.Items);
        Assert.Equal(stamp, File.GetLastWriteTime(path));

        Undo();
        Assert.Equal(before, File.GetLastWriteTime(path));
    }

    [Fact]
    public void FileContentReadsTextWordAndExcel()
    {
        var txt = Write("note.txt", "第一行\n合同编号 A-17");
        const string w = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"";
        var docx = Zip("report.docx", ("word/document.xml",
            $"<w:document {w}><w:body><w:p><w:r><w:t>季度</w:t></w:r><w:r><w:t>报告</w:t></w:r></w:p>" +
            "<w:p><w:r><w:t>收入</w:t><w:tab/><w:t>120</w:t></w:r></w:p></w:body></w:document>"));
        // A text box: Word keeps it twice, in mc:Choice and in mc:Fallback, inside the paragraph that holds it.
        const string box = "<w:txbxContent><w:p><w:r><w:t>框</w:t></w:r></w:p></w:txbxContent>";
        var boxed = Zip("box.docx", ("word/document.xml",
            $"<w:document {w} xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\"><w:body><w:p><w:r><w:t>正文</w:t></w:r>" +
            $"<w:r><mc:AlternateContent><mc:Choice>{box}</mc:Choice><mc:Fallback>{box}</mc:Fallback></mc:AlternateContent></w:r></w:p></w:body></w:document>"));
        const string s = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
        var xlsx = Zip("sheet.xlsx",
            ("xl/sharedStrings.xml", $"<sst {s}><si><t>姓名</t></si><si><r><t>张</t></r><r><t>三</t></r></si></sst>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet {s}><sheetData><row><c t=\"s\"><v>0</v></c><c><v>42</v></c></row>" +
                                          "<row><c t=\"s\"><v>1</v></c><c t=\"inlineStr\"><is><t>备注</t></is></c></row></sheetData></worksheet>"));

        Assert.Equal("第一行\n合同编号 A-17", FileContent.Read(txt));
        Assert.Equal("季度报告\n收入\t120", FileContent.Read(docx));
        Assert.Equal("正文\n框", FileContent.Read(boxed));
        Assert.Equal("姓名\t42\n张三\t备注", FileContent.Read(xlsx));

        Assert.False(FileContent.CanRead(PathOf("a.pdf")));
        Assert.Null(FileContent.Read(Write("broken.docx", "not a zip")));
    }

    [Fact]
    public void SettingsAreSavedAndADamagedFileGivesDefaults()
    {
        new AppSettings { ExportOpenPromptMuted = true, ExportOpenAfterSave = true, UndoKeepDays = 7, OutputMode = OutputMode.AskEveryTime }.Save();
        var loaded = AppSettings.Load();
        Assert.Equal((true, true, 7, OutputMode.AskEveryTime), (loaded.ExportOpenPromptMuted, loaded.ExportOpenAfterSave, loaded.UndoKeepDays, loaded.OutputMode));

        File.WriteAllText(AppPaths.SettingsFile, "{ broken");
        var fallback = AppSettings.Load();
        Assert.Equal((false, 30), (fallback.ExportOpenPromptMuted, fallback.UndoKeepDays));
    }
}
