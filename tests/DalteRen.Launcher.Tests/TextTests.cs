/*
 * Loads the embedded strings and checks one known key.
 */
using Xunit;

namespace DalteRen.Launcher.Tests;

public class TextTests
{
    [Fact]
    public void LoadReadsTheEmbeddedEnglishStrings()
    {
        Text.Current.Load();
        Assert.Equal("DalteRen Launcher", Text.Current["Title"]);
    }
}
