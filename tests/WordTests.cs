using System.Collections.Generic;
using System.IO;
using App;
using Localization;
using WordHost;
using Xunit;

public class WordTests
{
    [Fact]
    public void InsertTextWritesIntoTheDocumentAsOneUndoStep()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "a\nb");
        var word = new WordApplication(path);

        Assert.True(new DocumentSearcher(word).InsertText("x"));

        // The newline written to the file reads back as \r, and the inserted text comes after it.
        Assert.Equal("a\rb" + StringDecoder.GetString32() + "x" + StringDecoder.GetString32(), word.KX.Text);
        // Exactly one entry, holding the text as it was before the insertion.
        Assert.Equal(new[] { new KeyValuePair<string, string>(StringDecoder.kk(), "a\rb") }, word.ki.Steps);
    }
}
