using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using SavedServerPasswords;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in loads once per run, as BepInEx loads it in the game, over a saved file and a
// .cfg written before; each test joins servers of its own.
public class Game
{
    public Game()
    {
        // A new folder per run gives the plug-in only the files written below. The ConfigPath
        // setter creates the folder, so the writes that follow succeed.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ssp-tests-" + Guid.NewGuid().ToString("N"));
        // Only ButtonOffsetX is given, so binding the other settings appends them with their
        // defaults.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[UI]\nButtonOffsetX = 12\n");
        // There are three cases: a line with a label, a line whose password is not Base64, and a
        // line with no label.
        File.WriteAllLines(PluginTests.SavedFile, new[] {
            "ZSocket|old.test:2456\t" + PluginTests.Base64("hunter2") + "\t" + PluginTests.Base64("Old World"),
            "ZSocket|broken.test:2456\t%%%",
            "ZSocket|plain.test:2456\t" + PluginTests.Base64("pw") });
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        FejdStartup.CreateMenu();
        // Three 0.1 s frames give one scan, at 0.1 s, which adds the Saved passwords button.
        Time.RunFrames(3);
    }
}

public class PluginTests : IClassFixture<Game>
{
    internal static string SavedFile { get { return Path.Combine(Paths.ConfigPath, "SavedServerPasswords.txt"); } }
    internal static string Base64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

    /// <summary>
    /// The tab after the address keeps one address from matching a longer one that starts the same
    /// way.
    /// </summary>
    static string SavedLine(string address) { return File.ReadAllLines(SavedFile).FirstOrDefault(l => l.StartsWith("ZSocket|" + address + "\t")); }
    /// <summary>
    /// FindObjectsOfType returns only active objects, so this gives null while the password dialog
    /// is hidden; PromptShown relies on that.
    /// </summary>
    static InputField Input(string name) { return UnityEngine.Object.FindObjectsOfType<InputField>().FirstOrDefault(i => i.name == name); }
    static void Click(string name) { UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.name == name).onClick.Invoke(); }
    static bool PromptShown { get { return Input("PasswordInput") != null; } }

    /// <summary>
    /// The frames let the plug-in answer the prompt on its own. A null typed leaves the prompt open
    /// for the caller.
    /// </summary>
    static void Join(string name, string address, string serverPassword, string typed = null)
    {
        FejdStartup.instance.JoinServer(name, address, serverPassword);
        Time.RunFrames(3);
        if (typed == null) return;
        Input("PasswordInput").text = typed;
        Click("OK");
    }

    [Fact]
    public void Load_ReadsTheGoodSavedLinesAndTheCfg()
    {
        Assert.Equal("hunter2", Plugin.Find("ZSocket|old.test:2456").Password);
        Assert.Equal("Old World", Plugin.Find("ZSocket|old.test:2456").Label);
        // A line without a label falls back to the key as its label.
        Assert.Equal("ZSocket|plain.test:2456", Plugin.Find("ZSocket|plain.test:2456").Label);
        // The line with an unreadable password is dropped when loading.
        Assert.Null(Plugin.Find("ZSocket|broken.test:2456"));

        Assert.Equal(12f, Plugin.ButtonOffsetX.Value);
        Assert.True(Plugin.AutoSend.Value);
        // This checks that the default was written into the .cfg alongside the given offset.
        Assert.Contains("AutoSend = true", File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg")));
    }

    [Fact]
    public void Remember_SavesTheEnteredPasswordUnderTheEndpointWithTheName()
    {
        Join("Remember World", "remember.test:2456", "secret");
        Assert.True(PromptShown);
        Input("PasswordInput").text = "secret";
        Click("OK");

        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        // The saved line holds the endpoint as the key, and the name picked on the join screen as
        // the label.
        Assert.Equal("ZSocket|remember.test:2456\t" + Base64("secret") + "\t" + Base64("Remember World"), SavedLine("remember.test:2456"));

        // A server that asks for nothing leaves nothing to save.
        Join("Open World", "open.test:2456", null);
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        Assert.Null(SavedLine("open.test:2456"));
    }

    [Fact]
    public void Checkbox_OnlyUnderTheDialogField_AndUntickedSavesNothing()
    {
        Join("Box World", "box.test:2456", "pw");
        // Single also checks that repeated prompts never add a second checkbox.
        var box = UnityEngine.Object.FindObjectsOfType<Toggle>().Single(t => t.name == "SSP_RememberPassword");
        Assert.Same(Input("PasswordInput").transform.parent, box.transform.parent);
        Assert.True(box.isOn);
        // The Toggle and its state outlive this test in the shared fixture, hence the reset in
        // finally.
        try
        {
            box.isOn = false;
            Input("PasswordInput").text = "pw";
            Click("OK");
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            Assert.Null(SavedLine("box.test:2456"));
        }
        finally { box.isOn = true; }
    }

    [Fact]
    public void AutoSend_ConnectsWithNoPrompt()
    {
        Join("Auto World", "auto.test:2456", "pw", typed: "pw");
        // The first join saved "pw", so this join should be answered with no prompt.
        Join("Auto World", "auto.test:2456", "pw");

        Assert.False(PromptShown);
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
    }

    [Fact]
    public void Forget_ARejectedPasswordIsDeletedAndThePromptComesBack()
    {
        Join("Forget World", "forget.test:2456", "old", typed: "old");
        Assert.NotNull(SavedLine("forget.test:2456"));

        // The server's password has changed since.
        Join("Forget World", "forget.test:2456", "new");
        Assert.Equal(ZNet.ConnectionStatus.ErrorPassword, ZNet.GetConnectionStatus());
        Assert.Null(SavedLine("forget.test:2456"));

        // With nothing saved any more, the prompt appears for the new password.
        Join("Forget World", "forget.test:2456", "new");
        Assert.True(PromptShown);
    }

    [Fact]
    public void Settings_AutoSendOffPrompts_EnabledOffSavesNothing()
    {
        try
        {
            Join("Set World", "set.test:2456", "pw", typed: "pw");
            // The setting takes effect at once; there is no reload between joins.
            Plugin.AutoSend.Value = false;
            Join("Set World", "set.test:2456", "pw");
            Assert.True(PromptShown);
            Input("PasswordInput").text = "pw";
            Click("OK");

            Plugin.Enabled.Value = false;
            Join("Off World", "off.test:2456", "pw", typed: "pw");
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            Assert.Null(SavedLine("off.test:2456"));
        }
        finally { Plugin.AutoSend.Value = Plugin.Enabled.Value = true; }
    }

    [Fact]
    public void SavedPasswordsScreen_ListsRenamesAndForgets()
    {
        Join("Screen World", "screen.test:2456", "pw", typed: "pw");
        var button = UnityEngine.Object.FindObjectsOfType<Button>().Single(b => b.name == "SSP_SavedPasswordsButton");
        // The base x of 20 plus ButtonOffsetX 12 from the fixture's .cfg gives 32.
        Assert.Equal(32f, ((RectTransform)button.transform).anchoredPosition.x);
        Click("SSP_SavedPasswordsButton");

        // The row index depends on the store's order, so it is found through the name field
        // showing this server's label.
        string row = UnityEngine.Object.FindObjectsOfType<InputField>()
            .Single(i => i.name.StartsWith("SSP_Name_") && i.text == "Screen World").name.Substring("SSP_Name_".Length);
        Input("SSP_Name_" + row).text = "Renamed";
        Click("SSP_Save_" + row);
        Assert.Equal("ZSocket|screen.test:2456\t" + Base64("pw") + "\t" + Base64("Renamed"), SavedLine("screen.test:2456"));
        // The renamed label appears, so the rows were rebuilt after Save while the panel was open.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Text>(), t => t.text == "Renamed" && t.transform.parent.name == "Label");

        Click("SSP_Forget_" + row);
        Assert.Null(SavedLine("screen.test:2456"));
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<InputField>(), i => i.text == "Renamed");
        // The panel is closed again so that later tests start with it hidden.
        Click("SSP_SavedPasswordsButton");
    }
}
