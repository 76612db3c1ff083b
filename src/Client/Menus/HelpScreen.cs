/*
 * Builds a two-pane help browser: a rail of numbered topic buttons with a Back action, and a
 * content panel showing one topic at a time. Open switches topics by highlighting the matching
 * button, setting the title and summary, and rebuilding the page from the topic's blocks through
 * Render. The last opened index is static, so a fresh HelpScreen reopens on the topic the player
 * viewed before.
 */
using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

public sealed partial class HelpScreen : MenuScreen
{
    public required Action OnClose { get; init; }

    /// <summary>
    /// The topic list is built once for each screen instance, and every index used by the rail
    /// buttons and by Open refers into it.
    /// </summary>
    private readonly IReadOnlyList<HelpTopic> _topics = HelpTopics.Build();
    private readonly List<MenuActionButton> _indexButtons = new();
    private Label _title = null!;
    private Label _summary = null!;
    private VBoxContainer _page = null!;
    /// <summary>
    /// Static, so the value outlives a single screen and is shared by all instances.
    /// </summary>
    private static int _lastTopic;

    /// <summary>
    /// Help is read, not played through, and should never feel like a
    /// blackout — so it skips the menu's fade-to-black.
    /// </summary>
    protected override float BackdropAlpha => 0f;

    protected override void BuildScreen()
    {
        VBoxContainer rail = BuildRail("HELP", "FIELD GUIDES // HOW THINGS WORK");

        for (int i = 0; i < _topics.Count; i++)
        {
            // Each lambda needs its own copy of the index. A captured loop variable would be
            // shared, leaving every button with the final value of i, which is out of range.
            int index = i;
            // The "00" format zero-pads the number, so the third topic reads "03   " followed by
            // its upper-cased title.
            string label = $"{i + 1:00}   {_topics[i].Title.ToUpperInvariant()}";
            MenuActionButton button = new(label, null, () => Open(index));
            _indexButtons.Add(button);
            rail.AddChild(button);
        }

        // This expanding empty control takes up the spare height, which pushes Back to the bottom
        // of the rail.
        rail.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });
        var back = UiKit.Action("Back", OnClose);
        rail.AddChild(back);

        MarginContainer panel = BuildContentPanel(out _title, out _summary);
        _page = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _page.AddThemeConstantOverride("separation", 10);
        panel.AddChild(_page);

        // The clamp pulls a remembered index back into range if the topic list is shorter now. It
        // needs at least one topic, because with none the maximum falls below the minimum and
        // Math.Clamp throws.
        Open(Math.Clamp(_lastTopic, 0, _topics.Count - 1));
    }

    private void Open(int index)
    {
        _lastTopic = index;
        HelpTopic topic = _topics[index];

        for (int i = 0; i < _indexButtons.Count; i++)
        {
            _indexButtons[i].SetActive(i == index);
        }

        _title.Text = $"{index + 1:00}  {topic.Title.ToUpperInvariant()}";
        _summary.Text = topic.Summary;

        // Each child is detached before QueueFree, so the old blocks leave the layout at once
        // instead of staying until the deferred free runs.
        foreach (Node child in _page.GetChildren())
        {
            _page.RemoveChild(child);
            child.QueueFree();
        }
        foreach (HelpBlock block in topic.Blocks)
        {
            _page.AddChild(Render(block));
        }
    }

    /// <summary>
    /// Maps each block record to a control by its runtime type. A HelpBlock subtype not listed here
    /// falls through to the exception.
    /// </summary>
    private static Control Render(HelpBlock block)
    {
        switch (block)
        {
            case HelpHeading heading:
                Label head = UiKit.Text(heading.Text, UiKit.Gold, 12);
                head.AutowrapMode = TextServer.AutowrapMode.Off;
                // Mouse input is ignored so that the padding wrapper does not catch clicks or
                // hover meant for controls behind it.
                MarginContainer pad = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
                pad.AddThemeConstantOverride("margin_top", 8);
                pad.AddChild(head);
                return pad;

            case HelpParagraph paragraph:
                return UiKit.Text(paragraph.Text, UiKit.Ink, 14);

            case HelpKeys keys:
                var column = new VBoxContainer();
                column.AddThemeConstantOverride("separation", 6);
                foreach ((string key, string does) in keys.Rows)
                {
                    column.AddChild(BuildKeyRow(key, does));
                }
                return column;
        }
        throw new ArgumentOutOfRangeException(nameof(block), block, "Unknown help block.");
    }

    private static HBoxContainer BuildKeyRow(string key, string does)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 16);

        Label keyLabel = UiKit.Text(key, UiKit.Gold, 14);
        keyLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A fixed minimum width keeps the description column aligned across rows. ShrinkBegin pins
        // the key to the top when a long description wraps to several lines.
        keyLabel.CustomMinimumSize = new Vector2(UiKit.Px(190), 0);
        keyLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        if (UiKit.FontConsole != null)
        {
            keyLabel.AddThemeFontOverride("font", UiKit.FontConsole);
        }

        Label desc = UiKit.Text(does, UiKit.Ink, 14);
        desc.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        row.AddChild(keyLabel);
        row.AddChild(desc);
        return row;
    }
}

/// <summary>
/// A typographic unit of a help topic: a heading, a paragraph of prose,
/// or a list of key/value rows.
/// </summary>
public abstract record HelpBlock;
public sealed record HelpHeading(string Text) : HelpBlock;
public sealed record HelpParagraph(string Text) : HelpBlock;
/// <summary>
/// Each tuple pairs a key's text with what it does, and Render turns each one into a row built by
/// BuildKeyRow.
/// </summary>
public sealed record HelpKeys(IReadOnlyList<(string Key, string Does)> Rows) : HelpBlock;
