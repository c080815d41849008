using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHost;

/// <summary>
/// The host's part: it sets up a dedicated server or a game client with the plug-in loaded as
/// BepInEx would, plays frames, and turns typed commands into key presses, clicks and chat lines.
/// </summary>
public sealed class Game
{
    // Prefab, display name, stack size: the items the plug-in's defaults and samples name.
    private static readonly (string Prefab, string Name, int Stack)[] Items =
    {
        ("Wood", "Wood", 50), ("Stone", "Stone", 50), ("Resin", "Resin", 50), ("Coins", "Coins", 999),
        ("CookedMeat", "Cooked meat", 20), ("Honey", "Honey", 50), ("Flint", "Flint", 50),
        ("LeatherScraps", "Leather scraps", 50), ("DeerHide", "Deer hide", 50), ("Amber", "Amber", 20),
        // Stands in for the token item that the blank asset bundle cannot supply.
        ("ServerTokens", "Evtavel Tokens", 999)
    };

    /// <summary>
    /// Built once in the constructor, and the same GameObjects go into both ZNetScene and ObjectDB,
    /// so a prefab looked up by name in either is the same object.
    /// </summary>
    private readonly List<GameObject> prefabs = new List<GameObject>();
    private readonly string logPath;
    /// <summary>
    /// Byte offset up to which the plug-in log has already been echoed. It starts at the file's
    /// length, so lines left by earlier runs are not printed again.
    /// </summary>
    private long logPosition;
    public readonly bool IsServer;
    public readonly string ConfigPath;
    public Player Player { get; private set; }

    private Game(string root, bool server, string steamId)
    {
        IsServer = server;
        ConfigPath = Path.Combine(Path.GetFullPath(root), "BepInEx", "config");
        // Set before LoadPlugin, because the plug-in's base constructor builds its .cfg path from
        // Paths.ConfigPath, and the plug-in's folders also hang off it.
        Paths.ConfigPath = ConfigPath;
        logPath = Path.Combine(ConfigPath, "WeltaFen", "Logs", "ServerRewards.log");
        logPosition = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
        SystemInfo.graphicsDeviceType = server ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;
        // The server gets an empty user ID, and a client gets the Steam ID that it was given.
        PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = new PlatformUserID(Platform.Steam, server ? "" : steamId);
        foreach (var item in Items) prefabs.Add(ItemPrefab(item.Prefab, item.Name, item.Stack));
    }

    /// <summary>A dedicated server with the plug-in loaded.</summary>
    public static Game StartServer(string root)
    {
        var game = new Game(root, true, "");
        game.LoadPlugin();
        game.CreateWorld();
        return game;
    }

    /// <summary>A game client with the plug-in loaded, at the main menu; Spawn enters the world.</summary>
    public static Game StartClient(string root, string steamId)
    {
        var game = new Game(root, false, steamId);
        game.LoadPlugin();
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        game.CreateWorld();
        var hud = new GameObject("Hud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Chat>();
        hud.AddComponent<Menu>();
        return game;
    }

    private void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<WeltaFen.WeltaFen>();

    private void CreateWorld()
    {
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("_NetScene").AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        new GameObject("_GameMain").AddComponent<ObjectDB>().m_items.AddRange(prefabs);
        new GameObject("_EnvMan").AddComponent<EnvMan>();
    }

    /// <summary>The local player enters the world, then the inventory window is created.</summary>
    public void Spawn(string playerName)
    {
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_playerName = playerName;
        Player.m_localPlayer = Player;
        Player.OnSpawned();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
    }

    private static GameObject ItemPrefab(string prefab, string display, int stack)
    {
        var go = new GameObject(prefab);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        // Every item except ServerTokens gets a "$item_" token, and its display name is registered
        // for that token. For example, "CookedMeat" gives "$item_cookedmeat", and
        // AddWord("item_cookedmeat", "Cooked meat") lets Inventory print "Cooked meat". The token
        // item keeps its display name as its raw name.
        string token = prefab == "ServerTokens" ? display : "$item_" + prefab.ToLowerInvariant();
        if (token.StartsWith("$")) Localization.instance.AddWord(token.Substring(1), display);
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        // The icon texture is named after the prefab, so Show prints it as "(icon Wood)".
        drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = prefab }, new Rect(0, 0, 64, 64), Vector2.zero) };
        // The drop prefab points back to its own GameObject.
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    /// <summary>Ends the game: every object of the scene is destroyed.</summary>
    public void Stop()
    {
        foreach (GameObject go in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()) UnityEngine.Object.Destroy(go);
        Player.m_localPlayer = null;
        FrameLoop.Tick(0f);
    }

    /// <summary>Plays frames of the given length, then prints the plug-in's new log lines.</summary>
    public void Frames(int count = 1, float seconds = 0.05f)
    {
        // Every frame has the same length, and the log is read once after all of them.
        for (int i = 0; i < count; i++) FrameLoop.Tick(seconds);
        PrintNewLogLines();
    }

    private void PrintNewLogLines()
    {
        // Nothing is printed when the file is missing or has not grown past the stored offset.
        // This includes a file that has become shorter than the offset.
        if (!File.Exists(logPath) || new FileInfo(logPath).Length <= logPosition) return;
        // FileShare.ReadWrite lets the file be read while the plug-in still holds it open for
        // writing.
        using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = logPosition;
        string text = new StreamReader(stream).ReadToEnd();
        logPosition = stream.Position;
        // Splitting on '\n' and trimming '\r' handles both line-ending styles, and blank lines are
        // dropped.
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine("[Log] " + line.TrimEnd('\r'));
    }

    /// <summary>Runs one typed command and returns what it prints; false for "quit".</summary>
    public bool Run(string line, TextWriter output)
    {
        // The line splits into at most two parts, the command word and the rest. For example,
        // "click Claim 2" gives "click" and "Claim 2". A blank line does nothing and keeps the
        // loop going.
        string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        string rest = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0].ToLowerInvariant())
        {
            case "quit": return false;
            case "key":
                // The key name is matched without regard to case, and the key press gets two
                // frames to be handled.
                if (Enum.TryParse(rest, true, out KeyCode key)) { Input.Press(key); Frames(2); }
                else output.WriteLine("Unknown key: " + rest);
                break;
            case "show": output.Write(Show()); break;
            case "click": Click(rest, output); break;
            case "type": Type(rest, output); break;
            case "toggle": Toggle(rest, output); break;
            case "chat":
                // The chat line is submitted through the chat's own input path, and the field is
                // cleared afterwards.
                Chat.instance.m_input.text = rest;
                Chat.instance.InputText();
                Chat.instance.m_input.text = "";
                Frames(2);
                break;
            case "inv": output.Write(Inventory()); break;
            case "give": Give(rest, output); break;
            case "rclick": RightClick(rest, output); break;
            case "skip":
                // "skip N" plays N frames of one second each.
                if (int.TryParse(rest, out int seconds)) Frames(seconds, 1f);
                else output.WriteLine("Usage: skip SECONDS");
                break;
            default: output.WriteLine("Unknown command: " + parts[0]); break;
        }
        return true;
    }

    /// <summary>
    /// Null when no object named RewardsRoot exists, and every command that works on the window
    /// then finds nothing.
    /// </summary>
    private static GameObject Window() => GameObject.Find("RewardsRoot");

    /// <summary>
    /// The open window as text: labels, [buttons], &lt;inputs&gt;, toggles and named icons. The
    /// simple parts of one panel, such as a reward card, share a line.
    /// </summary>
    public static string Show()
    {
        GameObject window = Window();
        if (window == null) return "(no window is open)\n";
        return string.Join("\n", Describe(window.transform, 0).Lines) + "\n";
    }

    private static (List<string> Lines, bool Simple) Describe(Transform node, int depth)
    {
        GameObject go = node.gameObject;
        var lines = new List<string>();
        // An inactive node contributes nothing, and neither do its children. It counts as simple,
        // so it never splits its parent's line.
        if (!go.activeSelf) return (lines, true);
        // The indent stops growing after 12 spaces.
        string indent = new string(' ', Math.Min(depth, 12));
        // An input field or a toggle gives one line, and its children are not visited.
        if (go.GetComponent<InputField>() is InputField input)
            return (new List<string> { "<" + FieldName(input) + ": " + input.text + ">" }, true);
        if (go.GetComponent<UnityEngine.UI.Toggle>() is UnityEngine.UI.Toggle toggle)
            return (new List<string> { (toggle.isOn ? "[x] " : "[ ] ") + Label(go) }, true);

        var group = new List<string>();
        Transform buttonLabel = null;
        if (go.GetComponent<Button>() is Button button && button.enabled)
        {
            group.Add("[" + Label(go) + "]" + (button.interactable ? "" : " (off)"));
            // The button's own text child is remembered so that the loop skips it, because its
            // words are already inside the brackets.
            buttonLabel = go.GetComponentInChildren<Text>()?.transform;
        }
        else if (go.GetComponent<Text>() is Text label && !string.IsNullOrWhiteSpace(label.text)) group.Add(Plain(label.text).Replace("\n", " / "));
        if (go.GetComponent<Image>()?.sprite?.texture is Texture2D texture && !string.IsNullOrEmpty(texture.name)) group.Add("(icon " + texture.name + ")");
        bool simple = true;
        foreach (Transform child in node)
        {
            if (child == buttonLabel) continue;
            var part = Describe(child, depth + 1);
            // A simple child's parts join the current group, with their indent trimmed.
            if (part.Simple) { group.AddRange(part.Lines.Select(l => l.Trim())); continue; }
            simple = false;
            // A child that is not simple first flushes the group so far as its own line, which
            // keeps the lines in tree order.
            if (group.Count > 0) lines.Add(indent + string.Join(" | ", group));
            group.Clear();
            lines.AddRange(part.Lines);
        }
        // A node counts as a leaf when it has no children, or when its only child is its button's
        // label.
        bool leaf = node.childCount == 0 || buttonLabel != null && node.childCount == 1;
        // For example, a card holds a Text "Day 3" and a Button "Claim" whose only child is its
        // Text. The button returns "[Claim]" as simple, and the card returns one line, "Day 3 |
        // [Claim]". That line is marked not simple because the card has two children, so its
        // parent keeps it on a line of its own.
        if (simple) return (group.Count == 0 ? lines : new List<string> { indent + string.Join(" | ", group) }, leaf || group.Count == 0);
        if (group.Count > 0) lines.Add(indent + string.Join(" | ", group));
        return (lines, false);
    }

    /// <summary>
    /// GetComponentInChildren checks the object itself first, and the object's name is used when it
    /// has no Text.
    /// </summary>
    private static string Label(GameObject go) => Plain(go.GetComponentInChildren<Text>()?.text ?? go.name);

    /// <summary>
    /// Removes rich-text tags, so "&lt;b&gt;Day 3&lt;/b&gt;" becomes "Day 3".
    /// </summary>
    private static string Plain(string rich) => Regex.Replace(rich ?? "", "<[^>]+>", "");

    private static IEnumerable<GameObject> Tree(GameObject root)
    {
        // Walks depth-first, parents before children, and leaves out inactive subtrees. A null
        // root yields nothing.
        if (root == null || !root.activeSelf) yield break;
        yield return root;
        foreach (Transform child in root.transform)
            foreach (GameObject go in Tree(child.gameObject)) yield return go;
    }

    private void Click(string rest, TextWriter output)
    {
        // A label may end in a number itself ("Day 3"); a trailing N counts only when it does not.
        Match match = Regex.Match(rest, @"^(.*?)(?:\s+(\d+))?$");
        // With a button labelled "Day 3", "Day 3" is taken whole with N = 1. With no button
        // labelled "Claim 2", "Claim 2" becomes the label "Claim" with N = 2, which presses the
        // second Claim button in tree order.
        string label = Buttons(rest).Count > 0 ? rest : match.Groups[1].Value.Trim();
        int n = label != rest && match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 1;
        List<Button> buttons = Buttons(label);
        if (buttons.Count < n) { output.WriteLine("No button " + label + (n > 1 ? " " + n : "")); return; }
        buttons[n - 1].Press();
        Frames(2);
    }

    /// <summary>
    /// Only interactable buttons count, matched by object name or by label.
    /// </summary>
    private static List<Button> Buttons(string label) => Tree(Window()).Select(g => g.GetComponent<Button>())
        .Where(b => b != null && b.interactable && (b.gameObject.name == label || Label(b.gameObject) == label)).ToList();

    private void Type(string rest, TextWriter output)
    {
        List<InputField> fields = Tree(Window()).Select(g => g.GetComponent<InputField>()).Where(f => f != null).ToList();
        // The longest field name that starts the text wins. With fields "Code" and "Code name",
        // "Code name X1" types "X1" into "Code name". A bare field name sets the field to empty
        // text.
        InputField field = fields.Where(f => rest.StartsWith(FieldName(f) + " ") || rest == FieldName(f))
            .OrderByDescending(f => FieldName(f).Length).FirstOrDefault();
        if (field == null) { output.WriteLine("No input field for: " + rest); return; }
        field.text = rest.Substring(FieldName(field).Length).Trim();
        Frames(1);
    }

    /// <summary>
    /// The placeholder's text is used when the placeholder is a Text, and the object's name
    /// otherwise.
    /// </summary>
    private static string FieldName(InputField field) => Plain((field.placeholder as Text)?.text ?? field.gameObject.name);

    private void Toggle(string label, TextWriter output)
    {
        UnityEngine.UI.Toggle toggle = Tree(Window()).Select(g => g.GetComponent<UnityEngine.UI.Toggle>())
            .FirstOrDefault(t => t != null && Label(t.gameObject) == label);
        if (toggle == null) { output.WriteLine("No toggle " + label); return; }
        toggle.isOn = !toggle.isOn;
        Frames(1);
    }

    private string Inventory()
    {
        if (Player == null) return "(no player)\n";
        var text = new StringBuilder();
        foreach (ItemDrop.ItemData item in Player.GetInventory().GetAllItems())
            text.AppendLine(Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack);
        return text.Length == 0 ? "(empty)\n" : text.ToString();
    }

    private void Give(string rest, TextWriter output)
    {
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        GameObject prefab = args.Length > 0 ? ObjectDB.instance.GetItemPrefab(args[0]) : null;
        if (prefab == null || Player == null) { output.WriteLine("No item " + rest); return; }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        // The amount is 1 when it is missing or not a number. For example, "give Coins 500" adds a
        // stack of 500.
        item.m_stack = args.Length > 1 && int.TryParse(args[1], out int n) ? n : 1;
        if (!Player.GetInventory().AddItem(item)) output.WriteLine("It does not fit.");
    }

    private void RightClick(string prefabName, TextWriter output)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        string name = prefab?.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // Items are matched by their shared name, so the first stack of that item is used. An
        // unknown prefab or a missing player leads to the "No ... in the inventory" message.
        ItemDrop.ItemData item = Player?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);
        if (item == null) { output.WriteLine("No " + prefabName + " in the inventory."); return; }
        // Acts as a right-click on the item in the player's inventory grid.
        InventoryGui.instance.OnRightClickItem(InventoryGui.instance.m_playerGrid, item);
        Frames(2);
    }
}
