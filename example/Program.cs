// The start: loads the plug-in as BepInEx's chainloader does, on the stand-in main menu, and plays
// the game's part from commands typed one a line (see README). A second of frames runs after each.
using System;
using System.Linq;
using SavedServerPasswords;
using UnityEngine;
using UnityEngine.UI;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
FejdStartup.CreateMenu();
// Ten frames of 0.1 s make the one second, so the plug-in's Update has run its first scans before
// any command.
Time.RunFrames(10);

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // An empty line splits to a single empty word, which the "" case ignores.
    var words = line.Trim().Split(' ');
    var arg = words.ElementAtOrDefault(1);
    switch (words[0])
    {
        // The format is "join name address [password]". With no password, the server asks for
        // none.
        case "join" when words.Length > 2:
            FejdStartup.instance.JoinServer(arg, words[2], words.ElementAtOrDefault(3));
            break;
        // The rest of the line, spaces included, becomes the text.
        case "set" when Active<InputField>(arg) is InputField input:
            input.text = string.Join(" ", words.Skip(2));
            break;
        case "click" when Active<Button>(arg) is Button button:
            button.onClick.Invoke();
            break;
        // A name is first tried as a Button and then as a Toggle. A toggle is flipped, which fires
        // its onValueChanged.
        case "click" when Active<Toggle>(arg) is Toggle toggle:
            toggle.isOn = !toggle.isOn;
            break;
        case "screen":
            Print(FejdStartup.instance.transform, "");
            break;
        case "":
            break;
        default:
            Console.WriteLine("Unknown command or no such active object: " + line.Trim());
            break;
    }
    Time.RunFrames(10);
}

static T Active<T>(string name) where T : Component
{
    // Only active objects are found, so a hidden dialog cannot be set or clicked. The first object
    // with a matching name wins.
    return UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => c.name == name);
}

// The active UI as a tree of names, with texts, typed text (passwords as *) and checkbox states.
static void Print(Transform t, string indent)
{
    // An inactive object hides its whole subtree.
    if (!t.gameObject.activeSelf) return;
    var text = t.GetComponent<Text>();
    var input = t.GetComponent<InputField>();
    var toggle = t.GetComponent<Toggle>();
    Console.WriteLine(indent + t.name
        + (input != null ? " [" + (input.contentType == InputField.ContentType.Password ? new string('*', input.text.Length) : input.text) + "]" : "")
        + (text != null ? " \"" + text.text + "\"" : "")
        + (toggle != null ? (toggle.isOn ? " [x]" : " [ ]") : ""));
    // An input field's Text child only repeats what it holds.
    for (int i = 0; input == null && i < t.childCount; i++) Print(t.GetChild(i), indent + "  ");
}
