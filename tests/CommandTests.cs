using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Xunit;

/// <summary>The commands as the host calls them: Execute, then Idling until the companion's request is handled.</summary>
public class CommandTests : Deployed
{
    private void Installed()
    {
        Directory.CreateDirectory(Path.Combine(AppData, "ElbeTorFamilyHelp"));
        File.WriteAllText(Path.Combine(AppData, "ElbeTorFamilyHelp", "config.ini"), "");
    }

    private void DownloadFamily(string folder)
    {
        OpenProject("WallType: 常规 - 200mm");
        // The download folder also holds the wall-type template and an older group download.
        Directory.CreateDirectory(Path.Combine(AppData, folder));
        File.WriteAllText(Path.Combine(AppData, folder, "系统墙族类型.rvt"), "WallType: 砖墙 - 240mm");
        File.WriteAllText(Path.Combine(AppData, folder, "会议室_1.rvt"), "Group: 会议室");
        Choose(Write("门.rfa", "FamilySymbol: 门 900", "FamilySymbol: 门 1200"), folder, "门", "rfa");
    }

    private void AssertFamilyPlaced(string folder)
    {
        Assert.True(IdleUntil(() => Elements<FamilyInstance>().Any()));
        Assert.Equal("门", Elements<Family>().Single().Name);
        Assert.Equal("门 900", Elements<FamilyInstance>().Single().Symbol.Name);
        Assert.Empty(Directory.GetFiles(Path.Combine(AppData, folder), "*.rfa"));
        Assert.Equal("0", Config.IniReadValue("CONFIG", "CLOSE"));
    }

    [Fact]
    public void Command2014LoadsAndPlacesTheDownloadedFamily()
    {
        Installed();
        DownloadFamily("ElbeTor");
        Run(new LoadCanInsertedFamily_2014.Command());
        Assert.Equal("1", Config.IniReadValue("CONFIG", "F"));
        AssertFamilyPlaced("ElbeTor");
    }

    [Fact]
    public void CommandLoadsAndPlacesTheDownloadedFamily()
    {
        Installed();
        DownloadFamily("NBimer");
        Run(new LoadCanInsertedFamily.Command());
        Assert.Equal("1", Config.IniReadValue("CONFIG", "F"));
        AssertFamilyPlaced("NBimer");
    }

    [Fact]
    public void Collection2014LoadsAndPlacesTheDownloadedFamily()
    {
        DownloadFamily("ElbeTor");
        Run(new LoadCanInsertedFamily_2014.Collection());
        Assert.Equal("2", Config.IniReadValue("CONFIG", "F"));
        AssertFamilyPlaced("ElbeTor");
    }

    [Fact]
    public void CollectionCopiesTheChosenWallTypeAndMakesItTheDefault()
    {
        OpenProject("WallType: 常规 - 200mm");
        Choose(null, null, "砖墙 - 240mm", "wall");
        Run(new LoadCanInsertedFamily.Collection());
        // The keystrokes sent to the host window afterwards are user32 calls, which Mono lacks.
        Assert.True(IdleUntil(() => Project.GetDefaultElementTypeId(ElementTypeGroup.WallType) != null));
        WallType copied = Elements<WallType>().Single(w => w.Name == "砖墙 - 240mm");
        Assert.Equal(copied.Id.IntegerValue, Project.GetDefaultElementTypeId(ElementTypeGroup.WallType).IntegerValue);
        Assert.Equal(2, Elements<WallType>().Length);
    }

    private void CopiesTheGroupOnceTheWindowCloses(IExternalCommand search, string f)
    {
        OpenProject("Group: 旧组");
        Choose(Write("会议室_12.rvt", "Group: 大厅", "Group: 会议室"), "NBimer", "会议室", ".rvt", 2);
        Run(search);
        Assert.Equal(f, Config.IniReadValue("CONFIG", "F"));
        Assert.True(IdleUntil(() => Config.IniReadValue("CONFIG", "CLOSE") == "1"));
        Assert.True(Running("WinFormDemo"));
        App.RaiseIdling();
        Assert.Single(Elements<Group>());

        Assert.True(IdleUntil(() => Elements<Group>().Length == 2));
        Assert.Equal(new[] { "旧组", "会议室" }, Elements<Group>().Select(g => g.Name));
        Assert.Empty(Directory.GetFiles(Path.Combine(AppData, "NBimer")));
        Assert.Equal("0", Config.IniReadValue("CONFIG", "CLOSE"));
    }

    [Fact]
    public void SearchCopiesTheDownloadedGroupOnceTheWindowCloses()
    {
        CopiesTheGroupOnceTheWindowCloses(new LoadCanInsertedFamily.Search(), "3");
    }

    [Fact]
    public void Search2014CopiesTheDownloadedGroupOnceTheWindowCloses()
    {
        CopiesTheGroupOnceTheWindowCloses(new LoadCanInsertedFamily_2014.Search(), "2");
    }

    private void StartsANewWindowAndPlacesItsDownload(string ribbon, string folder)
    {
        Choose(null, null, null, null, 30);
        var old = Start("WinFormDemo");
        DownloadFamily(folder);
        Open(ribbon);

        Assert.True(old.WaitForExit(5000));
        Assert.Equal("门", Config.IniReadValue("CONFIG", "keyword"));
        Assert.Equal("3", Config.IniReadValue("CONFIG", "F"));
        AssertFamilyPlaced(folder);
    }

    [Fact]
    public void SearchBoxStartsANewWindowAndPlacesItsDownload()
    {
        StartsANewWindowAndPlacesItsDownload("LoadCanInsertedFamily.Ribbon", "NBimer");
    }

    [Fact]
    public void SearchBox2014StartsANewWindowAndPlacesItsDownload()
    {
        StartsANewWindowAndPlacesItsDownload("LoadCanInsertedFamily_2014.Ribbon", "ElbeTor");
    }

    /// <summary>Runs the command, or presses Enter with 门 in the search box of the ribbon, of that class.</summary>
    private void Open(string type)
    {
        object opened = Activator.CreateInstance(typeof(LoadCanInsertedFamily.Search).Assembly.GetType(type) ?? typeof(LoadCanInsertedFamily_2014.Search).Assembly.GetType(type), true);
        if (opened is IExternalCommand command)
        {
            Run(command);
            return;
        }
        Autodesk.Revit.UI.TextBox box = new Autodesk.Revit.UI.TextBox { Value = "门" };
        box.EnterPressed += (EventHandler<TextBoxEnterPressedEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<TextBoxEnterPressedEventArgs>), opened, "SetValue");
        box.PressEnter(App);
    }

    [Theory]
    [InlineData("LoadCanInsertedFamily.Collection", "NBimer")]
    [InlineData("LoadCanInsertedFamily.Search", "NBimer")]
    [InlineData("LoadCanInsertedFamily.Ribbon", "NBimer")]
    [InlineData("LoadCanInsertedFamily_2014.Command", "ElbeTor")]
    [InlineData("LoadCanInsertedFamily_2014.Collection", "ElbeTor")]
    [InlineData("LoadCanInsertedFamily_2014.Search", "NBimer")]
    [InlineData("LoadCanInsertedFamily_2014.Ribbon", "ElbeTor")]
    public void ADownloadWaitsForAProjectToBeOpen(string type, string folder)
    {
        Installed();
        Choose(Write("门.rfa"), folder, "门", "rfa");
        Open(type);
        TextWriter host = Console.Error;
        StringWriter reported = new StringWriter();
        Console.SetError(reported);
        try
        {
            Assert.False(IdleUntil(() => reported.ToString() != "", 3));
        }
        finally
        {
            Console.SetError(host);
        }
        OpenProject();
        Assert.True(IdleUntil(() => Elements<FamilyInstance>().Any()));
    }

    [Theory]
    [InlineData("LoadCanInsertedFamily.Collection")]
    [InlineData("LoadCanInsertedFamily.Ribbon")]
    public void AFailedRequestIsClearedOnce(string type)
    {
        OpenProject();
        Choose(null, null, "门", "rfa");
        Open(type);
        Assert.True(IdleUntil(() => Config.IniReadValue("CONFIG", "CLOSE") == "0"));
        Assert.Empty(Elements<Element>());
    }

    [Fact]
    public void Search2014ClosesADownloadThatLacksTheGroup()
    {
        OpenProject("Group: 旧组");
        Choose(Write("会议室_12.rvt", "Group: 大厅"), "NBimer", "会议室", ".rvt");
        List<string> closed = new List<string>();
        App.Application.ControlledApplication.DocumentClosing += (sender, e) => closed.Add(e.Document.PathName);
        Run(new LoadCanInsertedFamily_2014.Search());
        Assert.True(IdleUntil(() => Config.IniReadValue("CONFIG", "CLOSE") == "0"));
        Assert.Contains(closed, path => path.Contains("会议室_12"));
        Assert.Single(Elements<Group>());
    }

    [Fact]
    public void ShutdownEndsTheCompanionWindows()
    {
        Choose(null, null, null, null, 30);
        var windows = Windows.Select(Start).ToArray();
        IExternalApplication ribbon = (IExternalApplication)Activator.CreateInstance(typeof(LoadCanInsertedFamily.Search).Assembly.GetType("LoadCanInsertedFamily.Ribbon"), true);
        Assert.Equal(Result.Succeeded, ribbon.OnShutdown(new UIControlledApplication(App.Application)));
        Assert.All(windows, w => Assert.True(w.WaitForExit(5000)));
    }

    [Fact]
    public void OfflineACommandStartsNoWindowAndHooksNothing()
    {
        Installed();
        OpenProject();
        Online(false);
        Run(new LoadCanInsertedFamily_2014.Command());
        Assert.False(App.RaiseIdling());
        Assert.False(Running("WinFormDemo"));
        Assert.Equal("", Config.IniReadValue("CONFIG", "F"));
    }

    [Fact]
    public void WindowClosedWithoutADownloadUnhooksTheCommand()
    {
        OpenProject();
        Run(new LoadCanInsertedFamily_2014.Collection());
        Assert.True(IdleUntil(() => !App.RaiseIdling()));
        Assert.Equal("0", Config.IniReadValue("CONFIG", "CLOSE"));
        Assert.Empty(Elements<Element>());
    }

    [Fact]
    public void InformationOpensTheWindowForTheSelectedFamily()
    {
        OpenProject();
        Family family;
        Project.LoadFamily(Write("窗.rfa", "FamilySymbol: 窗 1500"), out family);
        App.ActiveUIDocument.PromptForFamilyInstancePlacement((FamilySymbol)Project.GetElement(family.GetFamilySymbolIds().First()));
        App.ActiveUIDocument.Selection.SetElementIds(Elements<FamilyInstance>().Select(i => i.Id).ToList());
        Choose(null, null, null, null, 30);
        var old = Start("WinFormDemo");
        Run(new LoadCanInsertedFamily.Information());
        Assert.Equal("窗", Config.IniReadValue("CONFIG", "Name"));
        Assert.True(old.WaitForExit(5000));
        Assert.True(Started("Information"));
    }

    [Fact]
    public void InformationWithNothingSelectedStartsNothing()
    {
        OpenProject();
        // The message asking for a family needs a display; without one it throws.
        Environment.SetEnvironmentVariable("DISPLAY", null);
        Record.Exception(() => Run(new LoadCanInsertedFamily.Information()));
        Assert.False(Started("Information"));
        Assert.Equal("", Config.IniReadValue("CONFIG", "Name"));
    }
}
