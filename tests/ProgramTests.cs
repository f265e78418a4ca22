/*
 * Runs the TextMerge program end to end as a separate dotnet process on a fresh copy of the
 * example files, then checks the files it writes. Each test instance gets its own temp folder: the
 * constructor copies the build output's example tree into it, and Dispose deletes it. Run launches
 * the program in that folder with the original script, a translation, a dump folder, output folder
 * "out", width 200 and the font file. Read and WriteTranslation move Shift-JIS text in and out of
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class ProgramTests : IDisposable
{
    /// <summary>
    /// Taken straight from CodePagesEncodingProvider, so the provider never has to be registered
    /// before GetEncoding is called.
    /// </summary>
    static readonly Encoding Sjis = CodePagesEncodingProvider.Instance.GetEncoding("shift_jis");
    /// <summary>
    /// xUnit builds a new instance per test, so each test works in its own folder and never sees
    /// another test's outputs.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("textmerge").FullName;

    public ProgramTests()
    {
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "example"), "*", SearchOption.AllDirectories))
        {
            // The path is taken relative to the base directory, so it keeps its "example/..."
            // prefix and matches the relative arguments Run passes.
            var copy = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    public void Dispose() => Directory.Delete(dir, true);

    // Runs the program as the README does, from the temp folder, on the example save for the translation.
    int Run(string newScript = "example/new.txt", string dump = "example/dump")
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "TextMerge.dll"), "example/orig.txt", newScript, dump, "out", "200", "example/font.asm" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Drains stderr before WaitForExit, so a full pipe cannot block the child and hang the
        // test.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    string Read(string path) => File.ReadAllText(Path.Combine(dir, path), Sjis);

    void WriteTranslation(string path, string text) => File.WriteAllText(Path.Combine(dir, path), text, Sjis);

    [Fact]
    public void Merge_ReplacesMatchedBlocksAndCopiesTheRest()
    {
        Assert.Equal(0, Run());

        var scene1 = Read("out/scene1.txt");
        Assert.StartsWith("// Script dumped from scene1.bin\n", scene1);
        Assert.Contains("// Pos: 0x0200\n\n#W16(0x0012)\n\n//ボタンを押してください。 \n//<$00>\nPress ", scene1);
        Assert.Contains("// Pos: 0x0300\n\n#W16(0x0014)\n\nはい\n<$00>\n", scene1);
        Assert.StartsWith("// Script dumped from scene2.bin\n", Read("out/sub/scene2.txt"));
        Assert.StartsWith("はい\\n<$00>\\n;example/dump/scene1.txt\n", Read("error_merge.txt"));

        // A dump folder given with a trailing separator is still mirrored under the output folder.
        Directory.Delete(Path.Combine(dir, "out"), true);
        Assert.Equal(0, Run(dump: "example/dump/"));
        Assert.StartsWith("// Script dumped from scene2.bin\n", Read("out/sub/scene2.txt"));
    }

    [Fact]
    public void Wrap_BreaksAtSpacesWithinWidthAndClosesBoxAfterThirdRow()
    {
        Assert.Equal(0, Run());

        var scene1 = Read("out/scene1.txt");
        var start = scene1.IndexOf("Hello?");
        // Takes the block from "Hello?" up to its closing "<$00>"; the last element is the text
        // after the final break.
        var rows = scene1.Substring(start, scene1.IndexOf("\n<$00>", start) - start).Split('\n');
        Assert.Equal("<$0C>", rows[3]);
        // Rows 0–1 and the rows after "<$0C>", except the last, must end in an escaped break. Row
        // 2 is the third row of the box, so "<$0C>" follows it instead.
        Assert.All(rows.Take(2).Concat(rows.Skip(4).SkipLast(1)), row => Assert.EndsWith(" \\n", row));
        var text = rows.Where(row => row != "<$0C>").Select(row => row.Replace(" \\n", "").TrimEnd()).ToList();
        Assert.Equal("Hello? Can you hear me? I have been calling for a long time and nobody answers, so I will keep on trying until somebody does.", string.Join(" ", text));
        var widths = File.ReadLines(Path.Combine(dir, "example/font.asm")).Where(line => line.Contains(".db")).ToDictionary(line => line[11], line => Convert.ToInt32(line.Substring(5, 4), 16));
        Assert.All(text, row => Assert.InRange(row.Sum(c => widths.GetValueOrDefault(c, 16)), 1, 200));
        Assert.Contains("//もしもし、聞こえますか？ \n//<$00>\nHello?", scene1);
        Assert.Contains("\nPress <$01>A<$02> to go on. \\n\nGood luck! \n<$00>\n", scene1);

        // A row continued on the next file line counts the width carried over from the line before.
        WriteTranslation("continued.txt", Read("example/new.txt").Replace("to go on.\\nGood luck!", "to go on and on and\non and on."));
        Assert.Equal(0, Run("continued.txt"));
        Assert.Contains("\nPress <$01>A<$02> to go on and on and\n \\n\non and on. \n<$00>\n", Read("out/scene1.txt"));
    }

    [Fact]
    public void Untranslated_FallsBackToOriginalTextAndIsListed()
    {
        Assert.Equal(0, Run());

        Assert.EndsWith("// Pos: 0x0040\n\n#W16(0x0008)\n\nさようなら\n<$00>\n\n", Read("out/sub/scene2.txt"));
        Assert.EndsWith(";example/dump/scene1.txt\n//さようなら\n//<$00>\n\n\n", Read("error_merge.txt"));
    }

    [Fact]
    public void Checks_StopOnLocationCountMismatchAndFailOnTotalMismatch()
    {
        var translation = Read("example/new.txt");
        // Cutting the text before scene2's entries leaves a location whose entry count is off. The
        // program reports this and still exits with 0, but writes no output folder.
        WriteTranslation("missing.txt", translation.Substring(0, translation.IndexOf("//File scene2.bin")));
        Assert.Equal(0, Run("missing.txt"));
        Assert.Equal("Incorrect account between //File scene2.bin - //Offset 0x0040\n", Read("error_merge.txt"));
        Assert.False(Directory.Exists(Path.Combine(dir, "out")));

        // Adding one extra entry makes the totals differ, which is the case that gives a nonzero
        // exit code.
        WriteTranslation("extra.txt", translation + "//File scene2.bin\n//Offset 0x0080\n//x\n//<$00>\nx\n<$00>\n");
        Assert.NotEqual(0, Run("extra.txt"));
        Assert.Equal("Entry counts don't match!\n", Read("error_merge.txt"));
    }
}
