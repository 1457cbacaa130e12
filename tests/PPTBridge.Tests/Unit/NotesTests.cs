using Welnerex.PPTBridge.Notes;
using Welnerex.PPTBridge.Rpc;
using Xunit;

namespace Welnerex.PPTBridge.Tests.Unit;

public class NotesTests
{
    /// <summary>Slide 1: blank, "a", inner blank, " b " and two trailing blanks; slide 2: no notes; slide 3: two lines.</summary>
    private static string Deck() => TestDecks.Build(Path.Combine(TestDecks.TempDir(), "notes.pptx"), [
        new(Notes: [" ", "a", "", " b ", "", ""]), new(), new(Notes: ["Jeden", "Dwa"])]);

    private static string[] Texts(IEnumerable<SlideNote> notes) => notes.Select(n => $"{n.Slide}:{n.Text}").ToArray();

    [Fact]
    public void Reader_joins_paragraphs_with_newline_and_drops_only_trailing_blank_ones()
    {
        Assert.Equal(["1:\na\n\nb", "2:", "3:Jeden\nDwa"], Texts(OpenXmlNotesReader.Read(Deck(), null)));
    }

    [Fact]
    public void Reader_subset_keeps_deck_order_and_ignores_numbers_without_slide()
    {
        Assert.Equal(["1:\na\n\nb", "3:Jeden\nDwa"], Texts(OpenXmlNotesReader.Read(Deck(), [3, 1, 3, 9])));
    }

    [Theory]
    [InlineData(false, "FILE_NOT_FOUND")]
    [InlineData(true, "OPENXML_READ_FAILED")]
    public void Reader_reports_missing_or_unreadable_file(bool exists, string code)
    {
        var path = Path.Combine(TestDecks.TempDir(), "x.pptx");
        if (exists) File.WriteAllText(path, "not a package");
        var ex = Assert.Throws<RpcException>(() => OpenXmlNotesReader.Read(path, null));
        Assert.Equal((code, path), (ex.Code, (string)ex.Params["filePath"]!));
    }

    /// <summary>Overwrites the deck with zeros: <paramref name="extra"/> bytes longer, write time moved by <paramref name="shift"/>.</summary>
    private static void Spoil(string path, int extra, TimeSpan shift)
    {
        var (time, length) = (File.GetLastWriteTimeUtc(path), new FileInfo(path).Length);
        File.WriteAllBytes(path, new byte[length + extra]);
        File.SetLastWriteTimeUtc(path, time + shift);
    }

    [Fact]
    public void Cache_serves_same_file_version_without_reading_it_again()
    {
        var path = Deck();
        NotesCache.Read(path, null);
        Spoil(path, 0, TimeSpan.Zero); // same length and write time: same key
        Assert.Equal(["2:", "3:Jeden\nDwa"], Texts(NotesCache.Read(path, [3, 2])));
    }

    [Theory]
    [InlineData("time")]
    [InlineData("length")]
    [InlineData("forget")]
    public void Cache_reads_again_after_file_change_or_forget(string how)
    {
        var path = Deck();
        NotesCache.Read(path, null);
        Spoil(path, how == "length" ? 1 : 0, how == "time" ? TimeSpan.FromSeconds(2) : TimeSpan.Zero);
        if (how == "forget") NotesCache.Forget(path.ToUpperInvariant());
        Assert.Equal("OPENXML_READ_FAILED", Assert.Throws<RpcException>(() => NotesCache.Read(path, null)).Code);
    }
}
