using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.Client.Inventory;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// The body-vitals row, fills read off a shared <see cref="PlayerVitals"/>. Health, Stamina
/// and Sanity are always shown. Hunger and Thirst are added when the active difficulty models
/// needs. Each bar has its own colour and label.
/// <para>Two modes:</para>
/// <list type="bullet">
/// <item><description><see cref="VitalBarsView()"/> (standalone) is the persistent HUD row.</description></item>
/// <item><description><see cref="VitalBarsView(bool)"/> with <c>standalone:false</c> is the inventory's embedded row, which its host places and sizes.</description></item>
/// </list>
/// <para>
/// Once <see cref="Vitals"/> is assigned, the body trio is pushed on
/// <see cref="PlayerVitals.VitalsChanged"/>, and every bar is refreshed each frame.
/// </para>
/// </summary>
public sealed partial class VitalBarsView : Control
{
    private readonly VitalBar _healthBar;
    private readonly VitalBar _staminaBar;
    private readonly VitalBar _sanityBar;

    /// <summary>
    /// Null when the active difficulty doesn't model needs, so the row is three bars instead
    /// of five.
    /// </summary>
    private readonly VitalBar? _hungerBar;

    private readonly VitalBar? _thirstBar;

    /// <summary>
    /// The vitals to derive the bars off. Binding subscribes to their change event and pushes
    /// the current values into the bars at once.
    /// </summary>
    private PlayerVitals? _vitals;

    public PlayerVitals? Vitals
    {
        // Returns the field as it stands, even when the bound object has already been freed.
        get => _vitals;
        set
        {
            // Re-assigning the same instance is a no-op, so the handler is never subscribed twice.
            if (ReferenceEquals(_vitals, value))
                return;
            // A freed old target is skipped rather than unsubscribed, since touching its event
            // would fault.
            if (_vitals is { } old && GodotObject.IsInstanceValid(old))
                old.VitalsChanged -= OnVitalsChanged;
            // The field takes the new value even when it is null or already freed; the bars then
            // keep their last values.
            _vitals = value;
            if (_vitals is { } v && GodotObject.IsInstanceValid(v))
            {
                v.VitalsChanged += OnVitalsChanged;
                // Pushes the current trio at once so the bars don't show stale fills until the
                // next change event.
                OnVitalsChanged(
                    v.CurrentHealth,
                    v.MaxHealth,
                    v.CurrentStamina,
                    v.MaxStamina,
                    v.CurrentSanity,
                    v.MaxSanity
                );
            }
        }
    }

    /// <summary>Bars this row shows under the CURRENT rules: the body trio – Health, Stamina and
    /// Sanity – plus Hunger/Thirst when the active difficulty enables the needs layer.</summary>
    public static int BarCount => DifficultyRules.ModelsNeeds ? 5 : 3;

    /// <summary>
    /// What a row – <see cref="BarCount"/> × 32px bars at 8px separation – occupies
    /// horizontally, plus the 2px panel padding on each side, so a panel mounting it can size
    /// wide enough that the bars own their bounds instead of overflowing.
    /// </summary>
    public static float RowWidth => BarCount * 32 + (BarCount - 1) * 8 + 4;

    public VitalBarsView()
        : this(true) { }

    /// <summary>
    /// <paramref name="standalone"/> anchors and frames the panel (the HUD); the embedded mode
    /// lets its host place and size it (the inventory header).
    /// </summary>
    public VitalBarsView(bool standalone)
    {
        // A row of non-interactive bars is not a hit target – let clicks pass through onto
        // whatever sits behind it.
        MouseFilter = MouseFilterEnum.Ignore;
        // The inventory theme is where the vitals palette is declared.
        Theme = InventoryTheme.ThemeVitals;

        // Standalone: pinned 20px in from the bottom-left, with the 184px upward offset holding
        // the 144x168 panel above the bottom edge.
        if (standalone)
            this.AnchorBottomLeft(new Vector2(20, -184), new Vector2(144, 168));
        else
        {
            // The inventory seats the row in a header row it grows to fit.
            CustomMinimumSize = new Vector2(120, 144);
            this.Fill();
        }

        var panel = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        panel.Fill();
        if (standalone)
        {
            var box = InventoryTheme.Box(
                new Color(0.08f, 0.09f, 0.11f, 0.88f),
                new Color(0.24f, 0.27f, 0.32f, 0.7f),
                1,
                4
            );
            // These 10/8 margins are not part of RowWidth, which counts only the embedded 2px
            // padding.
            box.ContentMarginLeft = box.ContentMarginRight = 10;
            box.ContentMarginTop = box.ContentMarginBottom = 8;
            panel.AddThemeStyleboxOverride("panel", box);
        }
        else
        {
            // Just a 2px content margin and nothing else — the header strip behind it is the
            // panel, so no second box is painted here.
            panel.AddThemeStyleboxOverride(
                "panel",
                new StyleBoxEmpty { ContentMarginLeft = 2, ContentMarginRight = 2, ContentMarginTop = 2, ContentMarginBottom = 2 }
            );
        }
        // The panel is added before the bars are built, so the row is already in the tree when
        // they join it.
        AddChild(panel);

        var row = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // This 8px gap is the separation RowWidth assumes; changing one means changing the other.
        row.AddThemeConstantOverride("separation", 8);
        row.Fill();
        panel.AddChild(row);

        _healthBar = new VitalBar(
            VitalType.Health,
            "HP",
            new Color(0.88f, 0.24f, 0.24f, 1f),
            new Color(1f, 0.5f, 0.5f, 1f)
        );
        row.AddChild(_healthBar);
        _staminaBar = new VitalBar(
            VitalType.Stamina,
            "STM",
            new Color(0.92f, 0.7f, 0.2f, 1f),
            new Color(1f, 0.88f, 0.5f, 1f)
        );
        row.AddChild(_staminaBar);
        _sanityBar = new VitalBar(
            VitalType.Sanity,
            "SAN",
            new Color(0.6f, 0.4f, 0.98f, 1f),
            new Color(0.82f, 0.68f, 1f, 1f)
        );
        row.AddChild(_sanityBar);

        // Needs are decided once, at construction; a later change in difficulty leaves this row's
        // bar count as it is while BarCount and RowWidth follow the new rules.
        if (!DifficultyRules.ModelsNeeds)
            return;

        _hungerBar = new VitalBar(
            VitalType.Hunger,
            "FUD",
            new Color(0.78f, 0.52f, 0.24f, 1f),
            new Color(0.96f, 0.76f, 0.48f, 1f)
        );
        row.AddChild(_hungerBar);
        _thirstBar = new VitalBar(
            VitalType.Thirst,
            "H2O",
            new Color(0.28f, 0.62f, 0.9f, 1f),
            new Color(0.58f, 0.84f, 1f, 1f)
        );
        row.AddChild(_thirstBar);
    }

    /// <summary>
    /// Unsubscribes so the vitals object does not keep invoking a handler on a view that has left
    /// the tree.
    /// </summary>
    public override void _ExitTree()
    {
        if (_vitals is not null && GodotObject.IsInstanceValid(_vitals))
            _vitals.VitalsChanged -= OnVitalsChanged;
    }

    // Reads the bound vitals every frame. Hunger/Thirst are only refreshed here, since the
    // change event carries the body trio alone.
    public override void _Process(double delta)
    {
        // Hunger and thirst are never null-checked against the vitals, only against their own
        // bars, so they stay empty on three-bar rows.
        if (_vitals is not null && GodotObject.IsInstanceValid(_vitals))
        {
            _healthBar.UpdateValues(_vitals.CurrentHealth, _vitals.MaxHealth);
            _staminaBar.UpdateValues(_vitals.CurrentStamina, _vitals.MaxStamina);
            _sanityBar.UpdateValues(_vitals.CurrentSanity, _vitals.MaxSanity);
            _hungerBar?.UpdateValues(_vitals.CurrentHunger, _vitals.MaxHunger);
            _thirstBar?.UpdateValues(_vitals.CurrentThirst, _vitals.MaxThirst);
        }
    }

    // Pushes the body trio the moment the change event fires.
    private void OnVitalsChanged(
        float health,
        float maxHealth,
        float stamina,
        float maxStamina,
        float sanity,
        float maxSanity
    )
    {
        // Hunger and thirst are absent from the event, so they lag until the next _Process.
        _healthBar.UpdateValues(health, maxHealth);
        _staminaBar.UpdateValues(stamina, maxStamina);
        _sanityBar.UpdateValues(sanity, maxSanity);
    }
}
