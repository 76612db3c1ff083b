/*
 * Self-tests for the credits data and the screens that show it. Most tests parse Data/Credits.json
 * through Book() and compare it with what is on disk: the attribution notices and font folders
 * under Assets. Others check the trademark text and the engine's own licence data. The two UI
 * tests build the pause menu or the credits screen under SelfTest.Host. They remove and free those
 * nodes in a finally block, so a failed assertion does not leave them in the tree.
 */
using System.Runtime.CompilerServices;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Assert = Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The credits, and the one rule this game's own notice is built on:
/// every attribution file under Assets must be summed up by a credits page, so a
/// contributor's licence is never left out.
/// </summary>
public static class CreditsTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the credits file loads, and every section has a title and something to show", DataLoads);
        suite.Test("every CREDITS, ATTRIBUTION and License file under Assets is summed up by a section, and every listed one exists",
            AttributionFilesCovered);
        suite.Test("every font under Assets/Fonts is credited on the Fonts page", FontsCredited);
        suite.Test("the trademark page names Xbox, PlayStation and Nintendo and says the game is not affiliated", TrademarkNotice);
        suite.Test("the engine reports its own licence and its components (Jolt, SDL among them)", EngineLicences);
        suite.Test("the screen opens every page, the licences last", ScreenOpensEveryPage);
        suite.Test("the game menu has a CREDITS button that opens the credits", GameMenuHasCredits);
    }

    static void GameMenuHasCredits()
    {
        var host = SelfTest.Host;
        // With no host node or no window, the test returns without asserting anything.
        if (host is null || host.GetWindow() is null) return;

        // Only OnCredits counts its calls. The other callbacks are no-ops that exist so the menu
        // can be built.
        int opened = 0;
        var menu = new PauseScreen
        {
            OnResume = () => { },
            OnSettings = () => { },
            OnLeave = () => { },
            OnCredits = () => opened++,
        };
        host.AddChild(menu);
        try
        {
            // The button is found by a descendant Label whose text is exactly "CREDITS", compared
            // case-sensitively, rather than by its position in the menu.
            var credits = FindAll<MenuActionButton>(menu)
                .FirstOrDefault(b => FindAll<Label>(b).Any(l => l.Text == "CREDITS"));
            Assert.True(credits is not null, "the game menu lists CREDITS");
            // The click handler is invoked directly, with no input event simulated, so exactly one
            // call must reach the counter.
            credits!.OnClick?.Invoke();
            Assert.Equal(1, opened, "and pressing it opens the credits");
        }
        finally
        {
            host.RemoveChild(menu);
            menu.Free();
        }
    }

    /// <summary>
    /// Walks the tree depth-first, yielding each child before its descendants. The root itself is
    /// never yielded.
    /// </summary>
    static IEnumerable<T> FindAll<T>(Node root) where T : Node
    {
        foreach (var child in root.GetChildren())
        {
            if (child is T t) yield return t;
            foreach (var nested in FindAll<T>(child)) yield return nested;
        }
    }

    /// <summary>
    /// Re-reads and re-parses the file on every call, so no test shares a parsed book with another.
    /// </summary>
    static CreditsBook Book() =>
        CreditsBook.Parse(Godot.FileAccess.GetFileAsString("res://Data/Credits.json"));

    static void DataLoads()
    {
        var book = Book();
        Assert.True(book.Sections.Count >= 5, $"the book has its sections ({book.Sections.Count})");
        foreach (var section in book.Sections)
        {
            Assert.True(section.Title.Length > 0, "a section has a title");
            // A section passes with entries alone, paragraphs alone or both.
            Assert.True(section.Entries.Count + section.Paragraphs.Count > 0, $"{section.Title} shows something");
            foreach (var entry in section.Entries)
                Assert.True(entry.What.Length > 0 && entry.Who.Length > 0, $"{section.Title}: every credit says what and who");
        }
        // Only the section counts of the two loading paths are compared, not their contents.
        Assert.Equal(book.Sections.Count, CreditsBook.Load().Sections.Count, "the screen's loader reads the same file");
    }

    static void AttributionFilesCovered()
    {
        string root = ProjectSettings.GlobalizePath("res://");
        var notices = new List<string>();
        // File names match case-insensitively. Each match is made relative to the project root
        // with backslashes turned into forward slashes, to match the form of the paths listed in
        // Credits.json.
        notices.AddRange(Directory.EnumerateFiles(Path.Combine(root, "Assets"), "*", SearchOption.AllDirectories)
            .Where(f =>
            {
                string name = Path.GetFileName(f);
                return name.Equals("CREDITS.md", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("ATTRIBUTION.md", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("License.txt", StringComparison.OrdinalIgnoreCase);
            })
            .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')));
        string[] notice = notices.ToArray();
        Assert.True(notice.Length >= 8, $"the attribution files are found ({notice.Length})");

        var summed = new List<string>();
        summed.AddRange(Book().Sections.SelectMany(s => s.Sources));
        string[] listed = summed.ToArray();
        // This lookup is an exact, case-sensitive match, unlike the file-name filter above, so a
        // listed source must use the file's real casing.
        foreach (var found in notice)
            Assert.True(listed.Contains(found), $"{found} is summed up on a credits page (add it to a section's sources in Data/Credits.json)");

        // The reverse check makes sure every source in the JSON still points at an existing file.
        foreach (var named in listed)
            Assert.True(File.Exists(Path.Combine(root, named)), $"{named}, listed in Data/Credits.json, exists");
    }

    static void FontsCredited()
    {
        // Single throws unless exactly one section is titled "Fonts".
        var fonts = Book().Sections.Single(s => s.Title == "Fonts");
        var credited = new List<string>();
        // Spaces are stripped from each credited name, so an entry "Open Sans" matches a folder
        // "OpenSans" and, through the comparer below, "opensans".
        credited.AddRange(fonts.Entries.Select(e => e.What.Replace(" ", "")));
        string[] names = credited.ToArray();
        // Only the immediate subfolders of Assets/Fonts are checked. Font files lying directly in
        // that folder are not.
        foreach (var dir in Directory.EnumerateDirectories(ProjectSettings.GlobalizePath("res://Assets/Fonts")).Select(Path.GetFileName))
            Assert.True(names.Contains(dir, StringComparer.OrdinalIgnoreCase), $"the {dir} font is credited");
    }

    static void TrademarkNotice()
    {
        var trademarks = Book().Sections.Single(s => s.Title == "Trademarks");
        // The paragraphs are joined with spaces, so a word is found in any paragraph. All the
        // checks below are case-sensitive.
        string text = string.Join(" ", trademarks.Paragraphs);
        foreach (var mark in new[] { "Xbox", "PlayStation", "Nintendo" })
            Assert.True(text.Contains(mark, StringComparison.Ordinal), $"{mark} is named as its owner's trademark");
        Assert.True(text.Contains("not affiliated", StringComparison.Ordinal), "and the game says it is not affiliated");
    }

    static void EngineLicences()
    {
        // Checks for the grant sentence of the MIT licence in the engine's licence text.
        Assert.True(Engine.GetLicenseText().Contains("Permission is hereby granted", StringComparison.Ordinal),
            "Godot's MIT text is there to show");

        var components = CreditsScreen.EngineComponents();
        Assert.True(components.Count > 10, $"the engine lists its components ({components.Count})");
        // Names match by case-insensitive substring, so any component whose name contains "Jolt"
        // counts.
        Assert.True(components.Any(c => c.Name.Contains("Jolt", StringComparison.OrdinalIgnoreCase)), "Jolt is among them");
        Assert.True(components.Any(c => c.Name.Contains("SDL", StringComparison.OrdinalIgnoreCase)), "and SDL");
        Assert.True(components.All(c => c.Licences.Count > 0), "each with a licence");
        Assert.True(Engine.GetLicenseInfo().Count > 5, "and the licence texts are there to show");
    }

    static void ScreenOpensEveryPage()
    {
        var host = SelfTest.Host;
        if (host is null || host.GetWindow() is null) return;

        var screen = new CreditsScreen { OnClose = () => { } };
        host.AddChild(screen);
        try
        {
            // One page per section plus a final licence page. Opening each page in turn passes as
            // long as nothing throws.
            Assert.Equal(Book().Sections.Count + 1, screen.PageCount, "one page per section, then the licences");
            for (int page = 0; page < screen.PageCount; page++)
                screen.Open(page);
        }
        finally
        {
            host.RemoveChild(screen);
            screen.Free();
        }
    }
}
