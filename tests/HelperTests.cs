/*
 * Checks two helpers from the tested library: INIClass writing, replacing and reading keys and
 * sections, and CheckServeStatus reporting whether a server answered through the proxy that Online
 * sets.
 */
using System;
using System.IO;
using _2014227;
using Xunit;

public class HelperTests : Deployed
{
    [Fact]
    public void IniReadsAndWritesByTheRules()
    {
        INIClass ini = new INIClass("rules.ini", "tests");
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tests", "rules.ini");
        File.Delete(file);
        // A missing file reads as an empty string.
        Assert.Equal("", ini.IniReadValue("CONFIG", "ID"));

        ini.IniWriteValue("CONFIG", "ID", "7");
        ini.IniWriteValue("CONFIG", "F", "1");
        ini.IniWriteValue("OTHER", "F", "9");
        // Writing a key again replaces its value in place, and the CONFIG section keeps its place
        // ahead of OTHER.
        ini.IniWriteValue("CONFIG", "F", "3");
        ini.IniWriteValue("CONFIG", "keyword", "门 door");
        // Non-ASCII text must come back unchanged in the file.
        Assert.Equal(new[] { "[CONFIG]", "ID=7", "F=3", "keyword=门 door", "[OTHER]", "F=9" }, File.ReadAllLines(file));

        Assert.Equal("3", ini.IniReadValue("CONFIG", "F"));
        Assert.Equal("9", ini.IniReadValue("OTHER", "F"));
        Assert.Equal("门 door", ini.IniReadValue("CONFIG", "keyword"));
        Assert.Equal("", ini.IniReadValue("CONFIG", "Name"));
        Assert.Equal("", ini.IniReadValue("NONE", "F"));
    }

    [Fact]
    public void CheckServeIsTrueOnlyWhenTheServerAnswers()
    {
        CheckServeStatus check = new CheckServeStatus();
        // The URL is never reached; the request goes to the local listener that Online(true)
        // starts.
        Online(true);
        check.CheckServe("http://www.baidu.com/");
        Assert.True(check.Status);
        // Points the proxy at a closed port, so the same check must now fail.
        Online(false);
        check.CheckServe("http://www.baidu.com/");
        Assert.False(check.Status);
    }
}
