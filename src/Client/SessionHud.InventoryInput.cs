/*
 * Handles the local player's HUD input for one session: it picks and smooths the crosshair, builds
 * the info label and chat box, reads inventory and interaction keys, and binds the HUD to the
 * player's inventory. ReadInventoryKeys first calls AttachInventoryIfReady, which wires the
 * inventory's events and rebuilds the inventory-bound views through AttachInventory on first use
 * or after the old inventory is freed. The key reader works through an ordered chain of early
 * returns, so whatever comes first (chat, page keys, the emote wheel, open menus) takes the frame
 * from the keys after it. Every frame that gets past the open-menu check ends with ReadDismantle
 * and ReadMountHold, which share the current PickupPrompt and update its progress fields.
 */
using System.Linq;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Client
{
    public sealed partial class SessionHud : Control
    {
        /// <summary>
        /// Picks one crosshair style from the body's state in fixed priority: seat, then firearm or
        /// mounted gun, then roller, paintbrush, hammer, and finally a melee-tagged held item. For
        /// firearms it then eases the reticle gap toward the current spread over delta seconds.
        /// </summary>
        private void UpdateCrosshairStyle(float delta)
        {
            var body = Session?.LocalClient?.Body;

            // Dot is the fallback when there is no body or nothing below matches.
            var ctx = CrosshairStyle.Dot;
            if (body != null)
            {
                var seat = body.CurrentSeat;
                // A helm seat counts as driving, and so do seats 0 and 1 of a helicopter. The
                // style is Helicopter for helicopters and Craft and Car for any other vehicle, so
                // a helm seat on a Craft also gets Helicopter.
                if (seat != null
                    && (seat.IsHelm
                        || (seat.Index <= 1 && seat.Vehicle is Helicopter)))
                {
                    ctx = seat.Vehicle is Helicopter or Craft
                        ? CrosshairStyle.Helicopter
                        : CrosshairStyle.Car;
                }
                else if (body.HoldingFirearm || body.MountedGun != null)
                {
                    ctx = CrosshairStyle.Firearm;
                }
                else if (body.HoldingWallpaperRoller)
                {
                    ctx = CrosshairStyle.Roller;
                }
                else if (body.HoldingPaintbrush)
                {
                    ctx = CrosshairStyle.Paint;
                }
                else if (body.HoldingHammer)
                {
                    ctx = CrosshairStyle.Build;
                }
                else
                {
                    // The melee tag is checked only when no tool or gun matched, and it needs a
                    // non-empty selected stack.
                    var held = _carried?.SelectedStack;
                    if (held != null && !held.IsEmpty
                        && HasMeleeTag(held.Definition.Tags))
                    {
                        ctx = CrosshairStyle.Melee;
                    }
                }
            }

            // The shader parameter and tool cursor are only pushed when the style changes, not
            // every frame.
            if (_lastCrosshairStyle != ctx)
            {
                _lastCrosshairStyle = ctx;
                // Tools have no reticle art of their own; the shader draws the dot.
                int shaderStyle = ctx is CrosshairStyle.Build or CrosshairStyle.Paint or CrosshairStyle.Roller
                    ? (int)CrosshairStyle.Dot
                    : (int)ctx;
                _crosshairMaterial.SetShaderParameter(ParamStyle, shaderStyle);
                // The cursor gets the real style, not the Dot value sent to the shader, so tools
                // still get their own cursor.
                UpdateToolCursor(ctx);
            }

            // Firearm spread. Tangent is the screen-space radius of the spread
            // cone, so the reticle really is the widened cone at the crosshair.
            if (ctx != CrosshairStyle.Firearm || body == null
                || GetViewport()?.GetCamera3D() is not { } camera)
            {
                // Leaving early keeps _crosshairGap at its last value, so the next firearm frame
                // eases from there.
                return;
            }

            // Half the visible height in pixels. The gap is the tangent of the spread over the
            // tangent of half the vertical FOV, times this. For example, 2° spread, a 70° FOV and
            // a 1080 px view give 0.0349 / 0.700 × 540 ≈ 27 px.
            float viewportHeight = (float)(GetViewport().GetVisibleRect().Size.Y * 0.5);
            float target = Mathf.Tan(Mathf.DegToRad(body.SpreadDegrees))
                / Mathf.Tan(Mathf.DegToRad(camera.Fov) * 0.5f) * viewportHeight;

            // Shot kick that fades out over the msec elapsed since the last shot.
            var sinceShot = Time.GetTicksMsec() - body.LastShotMsec;
            // A LastShotMsec of 0 means no shot yet, so there is no kick. Otherwise the kick falls
            // linearly from 1 right after a shot to 0 once ShotKickMsec has passed.
            var kick = body.LastShotMsec == 0
                ? 0f
                : Mathf.Clamp(1f - sinceShot / ShotKickMsec, 0f, 1f);

            // The clamp applies before the kick is added, so the gap can exceed 60 px
            // by up to 7 px right after a shot.
            target = Mathf.Clamp(target, 3f, 60f) + ShotKickPx * kick;
            // The blend factor 1 − e^(−18·delta) does not depend on frame rate. At 60 fps (delta ≈
            // 0.0167) it closes about 26% of the remaining distance each frame.
            _crosshairGap = Mathf.Lerp(_crosshairGap, target, 1f - Mathf.Exp(-delta * 18f));
            _crosshairMaterial.SetShaderParameter(ParamGap, _crosshairGap);
        }

        /// <summary>
        /// Creates the hidden, left-aligned readout label under Projected. It ignores the mouse, so
        /// it never takes clicks from the view beneath.
        /// </summary>
        private void BuildInfoPanel()
        {
            _debugInfo = UiKit.Text(string.Empty, UiKit.Ink, null);
            _debugInfo.ThemeTypeVariation = "InventoryReadout";
            if (UiKit.FontHud != null)
            {
                _debugInfo.AddThemeFontOverride("font", UiKit.FontHud);
            }

            _debugInfo.AutowrapMode = TextServer.AutowrapMode.Off;
            // The negative line spacing packs the readout lines tighter than the font's default.
            _debugInfo.AddThemeConstantOverride("line_spacing", -3);

            var backing = HoloStyle.Panel();
            backing.ContentMarginLeft = backing.ContentMarginRight = 10f;
            _debugInfo.AddThemeStyleboxOverride("normal", backing);
            // Top-left anchor at (16, 284) with a 320×120 box. The minimum size below keeps the
            // width at 320 and sets no minimum height.
            UiKit.AnchorTopLeft(_debugInfo, new Vector2(16, 284), new Vector2(320, 120));
            _debugInfo.CustomMinimumSize = new Vector2(320, 0);
            _debugInfo.MouseFilter = MouseFilterEnum.Ignore;
            _debugInfo.Visible = false;
            _debugInfo.HorizontalAlignment = HorizontalAlignment.Left;
            Projected.AddChild(_debugInfo);
        }

        /// <summary>
        /// Builds the message log and the hidden chat line, both anchored centre-right, with the
        /// input 144 px below the log's offset. It also sets up the console commands, whose leave
        /// and quit callbacks go to OnLeave and the app quit path.
        /// </summary>
        internal void BuildChat()
        {
            _log = new MessageLogView();
            UiKit.AnchorCenterRight(_log, new Vector2(-16, -20), new Vector2(440, 240));
            AddChild(_log);

            _chatInput = new LineEdit
            {
                PlaceholderText = "Say something…  (/t for your team only)",
                Visible = false,
                MaxLength = 240
            };
            if (UiKit.FontUiSemiBold != null)
            {
                _chatInput.AddThemeFontOverride("font", UiKit.FontUiSemiBold);
            }
            _chatInput.AddThemeFontSizeOverride("font_size", UiKit.Px(16));
            UiKit.AnchorCenterRight(_chatInput, new Vector2(-16, 124), new Vector2(440, 36));
            _commands = new Zalteno.Core.Server.ConsoleCommands(
                () => OnLeave?.Invoke(),
                () => Zalteno.Core.App.Quitting.Quit(GetTree()));
            // With RequireSlash set, tab completion applies only to input written as a slash
            // command.
            _completer = new Zalteno.Core.Server.TabCompleter(_commands) { RequireSlash = true };
            // The clear command empties this HUD's log.
            _commands.OnClear = () => _log.Clear();
            _chatInput.TextSubmitted += SubmitChat;
            // Any edit resets the completer, so tab cycling starts again from the new text.
            _chatInput.TextChanged += _ => _completer.Reset();
            AddChild(_chatInput);
        }

        /// <summary>
        /// Reads one frame of gameplay keys. The order of the checks is the priority: each early
        /// return hides the input from every check after it.
        /// </summary>
        private void ReadInventoryKeys()
        {
            // No input is read until an inventory is attached, so carried is non-null from here
            // on.
            if (!AttachInventoryIfReady())
            {
                return;
            }

            var carried = _carried;
            // An open pause menu counts the same as open chat.
            bool chatting = _chatInput.Visible || _pause != null;

            // Keys are also ignored while unbound, while the player is dead, or while any LineEdit
            // holds focus.
            if (chatting || !_keysBound || LocalDead || GetViewport().GuiGetFocusOwner() is LineEdit)
            {
                return;
            }

            // A page key consumed this frame ends the frame.
            if (ReadPageKey(carried))
            {
                return;
            }

            // Aim toggles the build menu only while the bag, crafting, journal, gate, code pad and
            // map are all closed. It acts when the build menu is already open (to close it) or
            // when a hammer or paint tool is held. Otherwise aim falls through.
            if (InputMap.HasAction(Interned.Name(ActionAim)) && Input.IsActionJustPressed(Interned.Name(ActionAim))
                && _bag == null && _crafting == null
                && _journal == null && _gate == null
                && _codePad == null && _map == null)
            {
                bool toolOpen = _build != null;
                var body = Session?.LocalClient?.Body;
                bool toolReachable = body != null
                    && (body.HoldingHammer || body.HoldingPaintTool);
                if (toolOpen || toolReachable)
                {
                    ToggleBuildMenu(carried);
                    return;
                }
            }

            // While the emote wheel is open it takes the whole frame: the function always returns
            // below.
            if (_emoteWheel != null)
            {
                var body = Session?.LocalClient?.Body;
                if (body != null)
                {
                    bool blocked = body.EmoteBlocked;
                    string reason = body.IsBareHanded ? "Busy" : "Hands full";
                    // Blocked state is copied to the wheel, and it redraws only when that state
                    // changes, not every frame.
                    if (_emoteWheel.Blocked != blocked || _emoteWheel.BlockedReason != reason)
                    {
                        _emoteWheel.Blocked = blocked;
                        _emoteWheel.BlockedReason = reason;
                        _emoteWheel.QueueRedraw();
                    }
                }

                // Releasing the wheel key closes it and plays the selection. A selection of 0
                // means none was picked.
                if (!Input.IsActionPressed(Interned.Name("emote_wheel")))
                {
                    var chosen = _emoteWheel.SelectedEmote;
                    CloseEmoteWheel();
                    if (chosen != 0)
                    {
                        TryPlayEmoteFromWheel(chosen);
                    }
                }
                return;
            }

            // A menu open, the keys don't mean the world.
            if (_bag != null || _crafting != null || _stove != null || _totem != null
                || _build != null || _journal != null || _gate != null
                || _codePad != null || _map != null)
            {
                return;
            }

            // The wheel opens only for a living body that is not seated. Otherwise the key falls
            // through to the checks below.
            if (InputMap.HasAction(Interned.Name("emote_wheel")) && Input.IsActionJustPressed(Interned.Name("emote_wheel")))
            {
                var body = Session?.LocalClient?.Body;
                if (body != null && !body.IsSeated && !body.IsDead)
                {
                    OpenEmoteWheel();
                    return;
                }
            }

            if (!HotbarLocked(Session?.LocalClient?.Body))
            {
                // If several digit keys are pressed in one frame, the last one checked (the
                // highest index) wins.
                for (int i = 0; i < 9; i++)
                {
                    if (Input.IsActionJustPressed(Interned.Name(HotbarActionNames[i])))
                    {
                        carried.Selected = i;
                    }
                }

                if (JustPressed("hotbar_next"))
                {
                    // Wraps around the nine slots, so from slot 8 it goes to 0.
                    carried.Selected = (carried.Selected + 1) % 9;
                }
            }

            // Interact acts on only the first offer found in this chain, so the order of the
            // branches decides which offer wins when a prompt carries more than one.
            if (Input.IsActionJustPressed(Interned.Name(ActionInteract)))
            {
                if (_prompt != null && _prompt.Offered > 0)
                {
                    carried.RequestPickup(_prompt.Offered);
                }
                else if (_prompt != null && _prompt.OfferedDoor > 0)
                {
                    BuildField.Current?.RequestToggleDoor(_prompt.OfferedDoor);
                }
                else if (_prompt != null && _prompt.OfferedChest > 0)
                {
                    BuildField.Current?.RequestOpenChest(_prompt.OfferedChest);
                }
                else if (_prompt != null && _prompt.OfferedCampStore > 0)
                {
                    BuildField.Current?.RequestOpenCampStore(_prompt.OfferedCampStore);
                }
                else if (_prompt != null && _prompt.OfferedTotem > 0)
                {
                    OpenTotem(_prompt.OfferedTotem);
                }
                else if (_prompt != null && _prompt.OfferedLiftCar is { } lift)
                {
                    VehicleField.Current?.RequestLift(lift, _prompt.OfferedLiftButton);
                }
                else if (_prompt != null && _prompt.OfferedCompartment != 0)
                {
                    FurnitureField.Current?.RequestToggle(_prompt.OfferedCompartment);
                }
                else if (_prompt != null && _prompt.OfferedBed != 0)
                {
                    FurnitureField.Current?.RequestSleep(_prompt.OfferedBed);
                }
                else if (_prompt != null && _prompt.OfferedChair != 0)
                {
                    FurnitureField.Current?.RequestSitChair(_prompt.OfferedChair);
                }
                else if (_prompt != null && _prompt.OfferedStove > 0)
                {
                    OpenStove(_prompt.OfferedStove, carried);
                }
                else if (_prompt?.OfferedSpire is { } spire)
                {
                    // In chain mode a spire opens the gate view. Otherwise interacting attunes it
                    // at the body's position.
                    if (RootField.Current is { IsChain: true })
                    {
                        OpenGate(spire, carried);
                    }
                    else
                    {
                        RootField.Current?.RequestAttune(spire.Id, _prompt.Body.GlobalPosition);
                    }
                }
                else if (_prompt?.OfferedCodePad is { } codePad)
                {
                    OpenCodePad(codePad);
                }
                else if (_prompt?.OfferedClue is { } clue)
                {
                    // Record reports whether this clue is new, which chooses between the
                    // "Recorded" and the plain message.
                    bool firstTime = clue.Record();
                    Sfx.PlayFlat(SfxCue.CraftDone);
                    _log.Append(MessageLogView.Kind.Action,
                        firstTime
                            ? "Recorded Boss Vault Cipher Clue: " + clue.DisplayCode
                            : "Boss Vault Cipher Clue: " + clue.DisplayCode,
                        UiKit.Gold);
                }
                else if (_prompt != null && _prompt.OfferedGate is { } gate)
                {
                    OpenGate(gate, carried);
                }
                else if (RootField.Current is { IsChain: true } chain
                    && _prompt != null && _prompt.ShownSpire is { } shown && !chain.IsAttuned(shown.Id))
                {
                    OpenGate(shown, carried);
                }
                else if (_prompt != null && _prompt.OfferedNote is { } note)
                {
                    // DiscoverNote returning true marks a first find and gives the "Journal
                    // Discovered: " prefix. The journal then opens on that note.
                    string prefix = JournalStore.Current.DiscoverNote(note.NoteIdString) ? "Journal Discovered: " : "Journal: ";
                    _log.Append(MessageLogView.Kind.Action, prefix + note.Title, UiKit.Gold);
                    Sfx.PlayFlat(SfxCue.CraftDone);
                    ToggleJournal(note.NoteIdString);
                }
                else if (_prompt != null && _prompt.OfferedSettlementDoor != 0)
                {
                    BuildField.Current?.RequestToggleSettlementDoor(_prompt.OfferedSettlementDoor);
                }
                else if (_prompt != null && _prompt.OfferedVehicle is { } vehicle)
                {
                    // A seat offer (index 0 or above) takes precedence. With no seat, only an
                    // unrepaired vehicle gets a repair request, and a repaired one with no seat
                    // does nothing.
                    if (_prompt.OfferedSeat >= 0)
                    {
                        VehicleField.Current?.RequestSeat(vehicle, _prompt.OfferedSeat);
                    }
                    else if (!vehicle.Record.IsRepaired)
                    {
                        VehicleField.Current?.RequestRepair(vehicle);
                    }
                }
                else if (_prompt?.OfferedForage is { } forage)
                {
                    BushCutField.Current?.RequestPick(forage, _prompt.Body.GlobalPosition);
                    _prompt.Body.NotifyPickup();
                }
                else if (_prompt?.OfferedBush is { } berry)
                {
                    BerryField.Current?.RequestPick(berry.Id, _prompt.Body.GlobalPosition);
                    _prompt.Body.NotifyPickup();
                }
                else if (_prompt?.OfferedStationId is { Length: > 0 } stationId)
                {
                    // A respawn station binds the respawn point first, then opens its crafting
                    // view. A workbench opens in Repair mode when any main or equipment stack can
                    // be repaired.
                    if (_prompt.OfferedStationIsRespawn)
                    {
                        carried.RequestBindRespawn(_prompt.OfferedStationPosition);
                    }

                    bool needsRepair = stationId == "workbench"
                        && carried.Main.Stacks.Concat(carried.Equipment.Stacks)
                            .Any(s => s.CanRepair);
                    ToggleCrafting(
                        carried,
                        stationId,
                        needsRepair ? CraftingViewMode.Repair : CraftingViewMode.Craft);
                }
            }

            if (Input.IsActionJustPressed(Interned.Name("reload")) && _prompt is { } carPrompt)
            {
                // One key, two prompts: an adjacent car serves whichever
                // affordance is on offer.
                Vehicle? car = carPrompt.OfferedVehicle;
                if (car != null)
                {
                    if (carPrompt.OfferedVehicleSecondary == PickupPrompt.VehicleSecondary.Refuel)
                    {
                        VehicleField.Current?.RequestRefuel(car);
                    }
                    else if (carPrompt.OfferedVehicleSecondary == PickupPrompt.VehicleSecondary.Patch)
                    {
                        VehicleField.Current?.RequestRepair(car);
                    }
                }
            }

            // Both run on every frame that reaches this point, whether or not interact was
            // pressed.
            ReadDismantle(carried);
            ReadMountHold();

            if (Input.IsActionJustPressed(Interned.Name(ActionDropItem)) && carried.HandStack != null)
            {
                // Drops from the selected main slot, sending amount 0 while Shift is held and 1
                // otherwise.
                carried.Perform(global::Zalteno.Core.Items.InventoryOp.Drop,
                    global::Zalteno.Core.Items.SlotRef.Main(carried.Selected),
                    amount: Input.IsKeyPressed(Key.Shift) ? 0 : 1);
            }
        }

        /// <summary>
        /// Dismantles the prompt's offered target on a shove press. DismantleProgress is cleared to
        /// 0 on every call that has a prompt, before any other check.
        /// </summary>
        private void ReadDismantle(Items.PlayerInventory inventory)
        {
            if (_prompt is not PickupPrompt prompt)
            {
                return;
            }

            prompt.DismantleProgress = 0f;
            // && binds tighter than ||, so this returns when there is no building or town offer,
            // or when the bag, crafting or build view is open. A town index of 0 is valid, which
            // is why it tests for below 0.
            if (prompt.OfferedDismantle <= 0 && prompt.OfferedTownDismantle < 0
                || _bag != null || _crafting != null || _build != null)
            {
                return;
            }

            if (Input.IsActionJustPressed(Interned.Name("shove")))
            {
                // A building id above 0 wins over a town dismantle offer.
                if (prompt.OfferedDismantle > 0)
                {
                    inventory.RequestDismantle(prompt.OfferedDismantle);
                }
                else if (prompt.OfferedTownDismantle >= 0)
                {
                    TownDamageField.Current?.RequestDismantle(prompt.OfferedTownDismantle);
                }
            }

        }

        /// <summary>
        /// Hold-to-mount: holding the fit-mount action, or U if that action is not in the InputMap,
        /// for MountHold seconds sends one mount or fit request for the offered vehicle slot.
        /// </summary>
        private void ReadMountHold()
        {
            bool held = InputMap.HasAction(ActionFitMount)
                ? Input.IsActionPressed(ActionFitMount)
                : Input.IsKeyPressed(Key.U);
            // Releasing the key clears the spent latch, so each new hold can fire one request.
            if (!held)
            {
                _mountSpent = false;
            }

            if (_prompt is not PickupPrompt prompt)
            {
                return;
            }

            // The or pattern applies only to OfferedMountAction: it must be Mount or Fit, with a
            // vehicle and a slot index of 0 or above.
            bool canMount = prompt.OfferedVehicle != null && prompt.OfferedMount >= 0
                && prompt.OfferedMountAction is PickupPrompt.MountAction.Mount
                    or PickupPrompt.MountAction.Fit;
            if (!held || _mountSpent || !canMount
                || _bag != null || _crafting != null || _build != null)
            {
                // Setting the index to -1 makes the next valid hold count as a new target and
                // restart the timer.
                _mountIndex = -1;
                prompt.MountProgress = 0f;
                return;
            }

            var car = prompt.OfferedVehicle!;
            ulong now = Time.GetTicksMsec();
            // Switching to another vehicle or slot restarts the timer from now.
            if (_mountVehicle != car.VehicleId || _mountIndex != prompt.OfferedMount)
            {
                _mountVehicle = car.VehicleId;
                _mountIndex = prompt.OfferedMount;
                _mountStart = now;
            }

            // Elapsed milliseconds become seconds over MountHold, clamped to 0..1. For example,
            // 600 ms held against a MountHold of 1.2 gives 0.5.
            float progress = Mathf.Clamp((now - _mountStart) / 1000f / MountHold, 0f, 1f);
            prompt.MountProgress = progress;
            if (progress >= 1f)
            {
                VehicleField.Current?.RequestMount(
                    car,
                    _mountIndex,
                    fit: prompt.OfferedMountAction == PickupPrompt.MountAction.Fit);
                // The latch stops a held key from sending the request again until it is released.
                _mountSpent = true;
                _mountIndex = -1;
                prompt.MountProgress = 0f;
            }
        }

        /// <summary>
        /// Connects to the shell's inventory once it exists. False until then.
        /// </summary>
        public bool AttachInventoryIfReady()
        {
            // IsInstanceValid catches an inventory that has been freed, which causes a re-attach
            // to the current one.
            if (_carried != null && GodotObject.IsInstanceValid(_carried))
            {
                return true;
            }

            var inventory = Session.LocalClient?.Inventory;
            if (inventory == null)
            {
                return false;
            }

            AttachInventory(inventory);
            return true;
        }

        /// <summary>
        /// Binds the HUD to an inventory: it moves the event handlers, rebuilds the views tied to
        /// that inventory or its body, and creates the overlays once.
        /// </summary>
        private void AttachInventory(Items.PlayerInventory inventory)
        {
            // Unhook from the previous inventory.
            if (_carried != null && GodotObject.IsInstanceValid(_carried))
            {
                // Unhooking keeps a replaced inventory's events from updating this HUD.
                _carried.Notice -= AppendNotice;
                _carried.Changed -= OnCarriedChanged;
                _carried.ChestChanged -= OnChestChanged;
            }

            _carried = inventory;
            inventory.Notice += AppendNotice;
            inventory.Changed += OnCarriedChanged;
            inventory.ChestChanged += OnChestChanged;
            // A first call brings the HUD in line with the new inventory without waiting for a
            // change event.
            OnCarriedChanged();

            // When CheckActions returns false, ReadInventoryKeys ignores every key.
            _keysBound = CheckActions();

            // The hotbar, prompt, vehicle, parachute and equipped views are freed and rebuilt on
            // each attach, because they keep the old inventory or body.
            _hotbar?.QueueFree();
            _hotbar = new HotbarView { Name = "Hotbar", Inventory = inventory };
            Projected.AddChild(_hotbar);
            _layout?.Add(HudLayout.Zone.BottomCentre, _hotbar, order: 0, sizing: HudLayout.Sizing.Declared, after: 22);

            // The hotbar fades unless it was used recently.
            _context?.Track(_hotbar, mode => mode switch
            {
                LinkMode.Field or LinkMode.Shelter =>
                    UsedWithin(_hotbarUsedMsec, 4f) ? Presence.Full : Presence.Ambient,
                LinkMode.Combat =>
                    UsedWithin(_hotbarUsedMsec, 1.5f) ? Presence.Full : Presence.Ambient,
                _ => Presence.Hidden,
            });

            // The prompt holds the new body, whose position the attune and pick requests use.
            _prompt?.QueueFree();
            _prompt = new PickupPrompt { Name = "PickupPrompt", Body = inventory.Body };
            AddChild(_prompt);

            // The overlays are created only once and kept across re-attaches.
            if (_seatHighlight == null)
            {
                _seatHighlight = new global::Zalteno.Core.Client.Overlays.SeatHighlight();
                AddChild(_seatHighlight);
            }

            if (_sleepOverlay == null)
            {
                _sleepOverlay = new global::Zalteno.Core.Client.Overlays.SleepOverlay { Name = "SleepOverlay" };
                AddChild(_sleepOverlay);
                // Moving the sleep overlay to index 0 makes it draw first, behind the HUD's other
                // children.
                MoveChild(_sleepOverlay, 0);
            }

            if (_interactHighlight == null)
            {
                _interactHighlight = new global::Zalteno.Core.Client.Overlays.InteractHighlight();
                AddChild(_interactHighlight);
            }

            if (_interactGlow == null)
            {
                _interactGlow = new global::Zalteno.Core.Client.Overlays.InteractGlow();
                AddChild(_interactGlow);
            }

            _vehicleHud?.QueueFree();
            _vehicleHud = new VehicleHud { Name = "VehicleHud", Body = inventory.Body, Layout = _layout };
            AddChild(_vehicleHud);
            _parachuteHud?.QueueFree();
            _parachuteHud = new ParachuteHud { Name = "ParachuteHud", Body = inventory.Body, Layout = _layout };
            AddChild(_parachuteHud);

            // The seat views are bound to the new body as well.
            AttachSeatViews(inventory.Body);

            _equippedView?.QueueFree();
            _equippedView = new EquippedView { Name = "Equipped", Inventory = inventory };
            Projected.AddChild(_equippedView);
            _layout?.Add(HudLayout.Zone.BottomRight, _equippedView, order: 0, sizing: HudLayout.Sizing.Declared);
            // Run after the equipped view is added to the layout.
            TrackEquipped();
        }
    }
}
