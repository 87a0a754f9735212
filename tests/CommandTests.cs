using System;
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

    private void StartsANewWindowAndPlacesItsDownload(Type ribbonType, string folder)
    {
        Choose(null, null, null, null, 30);
        var old = Start("WinFormDemo");
        DownloadFamily(folder);
        object ribbon = Activator.CreateInstance(ribbonType, true);
        Autodesk.Revit.UI.TextBox box = new Autodesk.Revit.UI.TextBox { Value = "门" };
        box.EnterPressed += (EventHandler<TextBoxEnterPressedEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<TextBoxEnterPressedEventArgs>), ribbon, "SetValue");
        box.PressEnter(App);

        Assert.True(old.WaitForExit(5000));
        Assert.Equal("门", Config.IniReadValue("CONFIG", "keyword"));
        Assert.Equal("3", Config.IniReadValue("CONFIG", "F"));
        AssertFamilyPlaced(folder);
    }

    [Fact]
    public void SearchBoxStartsANewWindowAndPlacesItsDownload()
    {
        StartsANewWindowAndPlacesItsDownload(typeof(LoadCanInsertedFamily.Search).Assembly.GetType("LoadCanInsertedFamily.Ribbon"), "NBimer");
    }

    [Fact]
    public void SearchBox2014StartsANewWindowAndPlacesItsDownload()
    {
        StartsANewWindowAndPlacesItsDownload(typeof(LoadCanInsertedFamily_2014.Search).Assembly.GetType("LoadCanInsertedFamily_2014.Ribbon"), "ElbeTor");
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
