/*
 * Builds the credits screen: every section loaded from the credits data becomes one index button
 * and one page, and one extra page at the end lists Godot's own licences. BuildScreen creates the
 * rail, the Back button and the content panel, then calls Open, which clears the shared page
 * container and refills it for the chosen index. Open depends on _page, _title and _summary, so it
 * must run after BuildScreen has assigned them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>The credits: an index rail of the sections that <see cref="CreditsBook"/> feeds it, and a content panel
/// showing the selected page.</summary>
public sealed partial class CreditsScreen : MenuScreen
{
    /// <summary>
    /// Used both as the label of the last index button and as the heading of that page.
    /// </summary>
    public const string LicencesTitle = "Open-Source Licences";

    /// <summary>Zero or more overrides the backdrop; anything else leaves it at 0.</summary>
    public float CustomBackdropAlpha { get; init; } = -1f;
    public float CustomBackdropBlurLod { get; init; } = -1f;

    /// <summary>
    /// This loads once, when the screen is constructed. Since Load returns an empty book on a read
    /// error, the screen then shows only the licences page.
    /// </summary>
    private readonly IReadOnlyList<CreditSection> _sections = CreditsBook.Load().Sections;
    private readonly List<MenuActionButton> _indexButtons = new();
    private Label _title;
    private Label _summary;
    private VBoxContainer _page;

    public required Action OnClose { get; init; }
    public int StartPage { get; init; }

    protected override float BackdropAlpha => CustomBackdropAlpha >= 0f ? CustomBackdropAlpha : 0f;
    protected override float BackdropBlurLod => CustomBackdropBlurLod >= 0f ? CustomBackdropBlurLod : 0f;

    /// <summary>How many pages there are: the data's sections plus the engine's own licences.</summary>
    public int PageCount => _sections.Count + 1;

    protected override void BuildScreen()
    {
        var rail = BuildRail("CREDITS", "WHO MADE IT // WHAT IT IS BUILT FROM", 38);
        for (int i = 0; i < PageCount; i++)
        {
            // C# shares one `i` across all iterations of a for loop, so this per-iteration copy is
            // needed. Without it every button would open index PageCount.
            int index = i;
            string label = i < _sections.Count ? _sections[i].Title : LicencesTitle;
            var button = new MenuActionButton(label.ToUpperInvariant(), subtitle: null, onClick: () => Open(index));
            _indexButtons.Add(button);
            rail.AddChild(button);
        }
        // This expand-fill spacer pushes the Back button to the bottom of the rail.
        rail.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });
        var back = UiKit.Action("Back", OnClose);
        rail.AddChild(back);
        // The pad's back input emits the Back button's Pressed signal, so it follows the same path
        // as a click.
        PadBack = () => back.EmitSignal(BaseButton.SignalName.Pressed);

        var panel = BuildContentPanel(out _title, out _summary);
        _page = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _page.AddThemeConstantOverride("separation", 10);
        panel.AddChild(_page);
        // StartPage is clamped in Open. With 3 sections, a StartPage of 9 opens index 3, the
        // licences page.
        Open(StartPage);
    }

    /// <summary>Selects a page: its heading, its summary, and its rows.</summary>
    public void Open(int index)
    {
        // The last index, PageCount - 1, is always the licences page, because it comes after every
        // data section.
        index = Math.Clamp(index, 0, PageCount - 1);
        for (int i = 0; i < _indexButtons.Count; i++)
            _indexButtons[i].SetActive(i == index);

        // RemoveChild takes old rows out of the layout right away, while QueueFree only frees them
        // at the end of the frame.
        foreach (var child in _page.GetChildren())
        { _page.RemoveChild(child); child.QueueFree(); }

        if (index < _sections.Count)
        {
            var section = _sections[index];
            _title.Text = section.Title.ToUpperInvariant();
            _summary.Text = section.Summary;
            foreach (var entry in section.Entries)
                _page.AddChild(EntryRow(entry));
            foreach (string paragraph in section.Paragraphs)
                _page.AddChild(UiKit.Text(paragraph, UiKit.Ink, size: 14));
            return;
        }

        _title.Text = LicencesTitle.ToUpperInvariant();
        _summary.Text = "The engine and every library inside it, with copyright holders and licences.";
        BuildLicencesPage();
    }

    /// <summary>A credit row: what it is on the left, who made it on the right.</summary>
    private static HBoxContainer EntryRow(CreditEntry entry)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 16);

        var what = UiKit.Text(entry.What, UiKit.Gold, size: 14);
        what.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The fixed minimum width keeps the left column the same width in every row. ShrinkBegin
        // keeps it at the top when the right side wraps taller.
        what.CustomMinimumSize = new Vector2(UiKit.Px(230), 0);
        what.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        row.AddChild(what);

        var right = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        right.AddThemeConstantOverride("separation", 1);
        right.AddChild(UiKit.Text(entry.Who, UiKit.Ink, size: 14));
        // Empty parts are dropped: Licence "MIT" with no Link gives "MIT". When both are empty, no
        // detail label is added.
        string detail = string.Join("  ·  ", new[] { entry.Licence, entry.Link }.Where(s => !string.IsNullOrEmpty(s)));
        if (detail.Length > 0)
            right.AddChild(UiKit.Text(detail, UiKit.Dim, size: 12));
        row.AddChild(right);
        return row;
    }

    /// <summary>Godot's own licences, as the engine reports them: the summary, then each component, then the texts.</summary>
    private void BuildLicencesPage()
    {
        _page.AddChild(Heading("GODOT ENGINE"));
        _page.AddChild(Mono(Engine.GetLicenseText().Trim()));

        _page.AddChild(Heading("COMPONENTS"));
        foreach (var component in EngineComponents())
            _page.AddChild(EntryRow(new CreditEntry
            {
                What = component.Name,
                Who = string.Join("\n", component.Copyright),
                Licence = string.Join(", ", component.Licences),
            }));

        _page.AddChild(Heading("LICENCE TEXTS"));
        // The full texts start hidden; the button below toggles them.
        var texts = new VBoxContainer { Visible = false };
        texts.AddThemeConstantOverride("separation", 8);
        var licences = Engine.GetLicenseInfo();
        // Ordinal ordering gives a fixed, culture-independent order for the licence names.
        foreach (var key in licences.Keys.OrderBy(k => k.AsString(), StringComparer.Ordinal))
        {
            texts.AddChild(UiKit.Text(key.AsString(), UiKit.Gold, size: 13));
            texts.AddChild(Mono(licences[key].AsString().Trim()));
        }
        // The toggle handler is attached afterwards because it must refer to `show`, which only
        // exists once Action has returned.
        var show = UiKit.Action($"Show the {licences.Count} Licence Texts", () => { });
        show.Pressed += () =>
        {
            texts.Visible = !texts.Visible;
            show.Text = texts.Visible ? "Hide the Licence Texts" : $"Show the {licences.Count} Licence Texts";
        };
        _page.AddChild(show);
        _page.AddChild(texts);
    }

    /// <summary>The engine's copyright parts flattened into one row each: name, its copyright lines, its licences.</summary>
    public static IReadOnlyList<EngineComponent> EngineComponents()
    {
        var components = new List<EngineComponent>();
        var parts = Engine.GetCopyrightInfo();
        foreach (var part in parts)
        {
            var copyright = new List<string>();
            var licences = new List<string>();
            foreach (var sub in part["parts"].AsGodotArray())
            {
                var subDict = sub.AsGodotDictionary();
                copyright.AddRange(subDict["copyright"].AsStringArray().Where(c => !copyright.Contains(c)));
                string license = subDict["license"].AsString();
                if (!licences.Contains(license))
                    licences.Add(license);
            }
            components.Add(new EngineComponent(part["name"].AsString(), copyright, licences));
        }
        return components;
    }

    private static Control Heading(string text)
    {
        var label = UiKit.Text(text, UiKit.Gold, size: 12);
        // Autowrap is off, so a heading stays on one line.
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        // Ignore means the wrapper takes no mouse events.
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddChild(label);
        return margin;
    }

    /// <summary>A body of reproduced text, in the console font when there is one, the way licence files are written.</summary>
    private static Label Mono(string text)
    {
        var label = UiKit.Text(text, UiKit.Dim, size: 12);
        // Without a console font, the label keeps UiKit's default font.
        if (UiKit.FontConsole is not null)
            label.AddThemeFontOverride("font", UiKit.FontConsole);
        return label;
    }
}

/// <summary>One flattened row of Godot's copyright info: the component, its copyright lines, its licences.</summary>
public sealed record EngineComponent(
    string Name,
    IReadOnlyList<string> Copyright,
    IReadOnlyList<string> Licences);
