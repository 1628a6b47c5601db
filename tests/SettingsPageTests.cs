/*
 * Changes one float and one bool through the ODM Gear page, then checks the preferences and the
 * saved file. It then restarts with fresh: false to see both values, and an unchanged default,
 * reloaded into the settings and the page elements.
 */
using System.IO;
using BoneLib.BoneMenu;
using MelonLoader;
using Xunit;

namespace AOTPack.Tests;

// Job 2: the "ODM Gear" page changes settings and saves them for the next start.
public class SettingsPageTests
{
    /// <summary>
    /// Finds a subpage of the ODM Gear page by its title.
    /// </summary>
    static Page Gear(string sub) => Page.Root.Find<Page>("ODM Gear").Find<Page>(sub);

    [Fact]
    public void SteppingAFloatAndTogglingABoolSavesThemForTheNextStart()
    {
        TestGame.Start();
        // One Increment moves Hook Range from its default of 60 to 65.
        Gear("Hook").Find<FloatElement>("Hook Range (m)").Increment();
        Gear("Line Physics").Find<BoolElement>("Real Rope").Toggle();
        Assert.Equal(65f, TestGame.Setting<float>("MaxRange").Value);
        Assert.False(TestGame.Setting<bool>("RopePhysics").Value);
        string saved = File.ReadAllText(MelonPreferences.FilePath);
        Assert.Contains("[ODMGear]", saved);
        Assert.Contains("MaxRange = 65", saved);
        Assert.Contains("RopePhysics = false", saved);

        // fresh: false keeps the saved file, so this start reads it back.
        TestGame.Start(fresh: false);
        Assert.Equal(65f, TestGame.Setting<float>("MaxRange").Value);
        Assert.False(TestGame.Setting<bool>("RopePhysics").Value);
        Assert.Equal(40f, TestGame.Setting<float>("HookFlightSpeed").Value);
        Assert.Equal(65f, Gear("Hook").Find<FloatElement>("Hook Range (m)").Value);
        Assert.False(Gear("Line Physics").Find<BoolElement>("Real Rope").Value);
        TestGame.NoErrors();
    }
}
