/*
 * Reads the process command line once, when the harness node enters the tree, and turns each
 * recognised flag into harness fields or static trace switches for the rest of the harness to act
 * on. Flags are matched in one if/else chain, by exact text or by prefix, and the first matching
 * branch handles the argument. Values are sliced off by the prefix length and split on commas,
 * pipes, colons or 'x'. Timed flags store seconds, and a field left below zero, empty, null or
 * false means that feature is off. After parsing, processing is switched off if no driving flag
 * was given; otherwise render timing is enabled and any --press actions are held down.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Combat;
using Zalteno.Core.Debug.Checks;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Foliage;
using Node = Godot.Node;


namespace Zalteno.Core.Debug;

public partial class CaptureHarness : Node
{
    /// <summary>
    /// Runs once when the node enters the scene tree, so every flag has to be on the command line
    /// at launch.
    /// </summary>
    public override void _Ready()
    {
        // Engine arguments and user arguments after the separator are both scanned, so a flag
        // works on either side of it. A repeated flag is handled each time: scalar fields keep the
        // last value, while list flags append.
        foreach (var arg in OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()))
        {
            // The slice index equals the prefix length, e.g. "--shot=out.png" has a
            // seven-character prefix so arg[7..] is "out.png". Longer flags such as --shot-series
            // or --hold-press differ before the equals sign, so the shorter prefixes never catch
            // them.
            if (arg.StartsWith("--shot=")) _shotPath = arg[7..];
            else if (arg.StartsWith("--hold=")) _hold = arg[7..].ToFloat();
            else if (arg == "--await-world") _awaitWorld = true;
            else if (arg == "--no-screenfx") _noScreenFx = true;
            else if (arg.StartsWith("--press=")) _press = arg[8..].Split(',', StringSplitOptions.RemoveEmptyEntries);
            else if (ParseCrowdFlag(arg)) continue;
            else if (arg.StartsWith("--tap=")) _tap = arg[6..].Split(',', StringSplitOptions.RemoveEmptyEntries);
            else if (arg.StartsWith("--tap-at=")) _firstTapAt = arg[9..].ToFloat();
            else if (arg == "--footprobe") _probe = true;
            else if (arg.StartsWith("--mouse-turn="))
            {
                var p = arg[13..].Split(',');
                // Exactly three comma-separated numbers are required; any other count leaves
                // _mouseTurn unchanged rather than partly filled.
                if (p.Length == 3) _mouseTurn = (p[0].ToFloat(), p[1].ToFloat(), p[2].ToFloat());
            }
            else if (arg.StartsWith("--mouse="))
            {
                var p = arg[8..].Split(',');
                // Exactly two values are required, e.g. "--mouse=640,360" gives (640, 360); other
                // counts are ignored.
                if (p.Length == 2) _mouseAt = new Vector2(p[0].ToFloat(), p[1].ToFloat());
            }
            else if (arg.StartsWith("--click=")) ParseClicks(arg[8..]);
            else if (arg.StartsWith("--craft="))
            {
                var p = arg[8..].Split(',');
                _craftRecipe = p[0];
                // The time is optional: "--craft=plank" schedules plank at 3 seconds, and
                // "--craft=plank,5" at 5.
                _craftAt = p.Length > 1 ? p[1].ToFloat() : 3f;
            }
            else if (arg == "--bagcheck") _bagCheck = true;
            else if (arg == "--treecheck") _treeCheck = true;
            else if (arg == "--treekeep") TreeChecks.KeepTrunk = true;
            else if (arg == "--treepersist") _treePersist = true;
            else if (arg == "--buildcheck") _buildCheck = true;
            else if (arg.StartsWith("--buildshow=")) _buildShowAt = arg[12..].ToFloat();
            else if (arg.StartsWith("--doorswing=")) _doorSwingAt = arg[12..].ToFloat();
            else if (arg.StartsWith("--hutshow=")) _hutShowAt = arg[10..].ToFloat();
            else if (arg.StartsWith("--paintshow=")) _paintShowAt = arg[12..].ToFloat();
            else if (arg.StartsWith("--wallpapershow=")) _wallpaperShowAt = arg[16..].ToFloat();
            else if (arg.StartsWith("--undermine=")) _undermineAt = arg[12..].ToFloat();
            else if (arg.StartsWith("--cutmode=")) _cutMode = arg[10..].ToLowerInvariant();
            else if (arg.StartsWith("--cutcheck"))
            {
                // Both forms are accepted: "--cutcheck" uses 6 seconds, while "--cutcheck=4.5"
                // takes everything after the first '=' and gives 4.5.
                _cutAt = arg.Contains('=') ? arg[(arg.IndexOf('=') + 1)..].ToFloat() : 6f;
                _cutStartedAt = _cutAt;
            }
            else if (arg.StartsWith("--digcheck"))
            {
                _digAt = arg.Contains('=') ? arg[(arg.IndexOf('=') + 1)..].ToFloat() : 8f;
                // Same bare or valued form with an 8-second default, and the dig counter is reset
                // to 3 each time the flag appears.
                _digsLeft = 3;
            }
            else if (arg == "--rockcheck") _rockCheck = true;
            else if (arg == "--depositcheck") _depositCheck = true;
            else if (arg == "--treetrace")
            {
                _treeCheck = true;
                // Tracing implies the tree check itself, so --treetrace alone counts as an active
                // mode in the final test.
                FallingTree.Trace = true;
            }
            else if (arg.StartsWith("--treefell-at=")) _treeFellAt = arg[14..].ToFloat();
            else if (arg == "--wildlife") _wildlife = true;
            else if (arg.StartsWith("--kill-at="))
            {
                var p = arg[10..].Split(',');
                _killAt = p[0].ToFloat();
                // Speed defaults to 8 when only the time is given. The flag also turns wildlife
                // on, which by itself keeps the harness running.
                _killSpeed = p.Length > 1 ? p[1].ToFloat() : 8f;
                _wildlife = true;
            }
            else if (arg.StartsWith("--cmd-at="))
            {
                // Several commands can share one flag, separated by '|', each written as
                // "seconds:command".
                foreach (var item in arg[9..].Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = item.IndexOf(':');
                    // Entries with no colon, or with a colon at the start, are dropped.
                    // Underscores become spaces before tildes become underscores, so
                    // "12:give_ammo~box" yields (12, "give ammo_box"); the reverse order would
                    // turn the new underscores into spaces as well. This list stays in flag order
                    // and is not sorted.
                    if (i > 0) _commandsAt.Add((item[..i].ToFloat(), item[(i + 1)..].Replace('_', ' ').Replace('~', '_')));
                }
            }
            else if (arg.StartsWith("--respawn-at="))
            {
                foreach (var part in arg[13..].Split('|', StringSplitOptions.RemoveEmptyEntries))
                    _respawnTimes.Add(part.ToFloat());
                // Sorting after each flag keeps the times ascending even when several --respawn-at
                // flags add to the same list.
                _respawnTimes.Sort();
            }
            else if (arg.StartsWith("--doorcheck="))
            {
                var p = arg[12..].Split(',');
                _doorCheckAt = p[0].ToFloat();
                // Positional options: "--doorcheck=4,stay,inn" sets time 4, stay true and house
                // "inn". Any second word other than "stay" means false, and the house stays null
                // when omitted.
                _doorCheckStay = p.Length > 1 && p[1] == "stay";
                _doorCheckHouse = p.Length > 2 ? p[2] : null;
            }
            else if (arg.StartsWith("--mobfollow="))
            {
                var p = arg[12..].Split(',');
                _mobFollowAt = p[0].ToFloat();
                // Only the exact word "shut" in the second slot sets the shut option.
                _mobFollowShut = p.Length > 1 && p[1] == "shut";
            }
            else if (arg.StartsWith("--mobstairs="))
            {
                var p = arg[12..].Split(',');
                _mobStairsAt = p[0].ToFloat();
                _mobStairsSpecies = p.Length > 1 ? p[1] : "zombie";
                _mobStairsItem = p.Length > 2 ? p[2] : "wood_stairs";
                // Defaults fill missing slots by position, so a later option needs every earlier
                // slot present. In "--mobstairs=5,,,down" the empty slots are kept by Split, which
                // gives an empty species and item rather than zombie and wood_stairs.
                _mobStairsDown = p.Length > 3 && p[3] == "down";
            }
            else if (arg.StartsWith("--stairs="))
            {
                var p = arg[9..].Split(',');
                _stairsAt = p[0].ToFloat();
                _stairsType = p.Length > 1 ? p[1] : "tower";
                // Type defaults to tower, and sprint is on only when the third slot is exactly
                // "sprint".
                _stairsSprint = p.Length > 2 && p[2] == "sprint";
            }
            else if (arg.StartsWith("--townview="))
            {
                var p = arg[11..].Split(',');
                _townViewAt = p[0].ToFloat();
                // A missing or unparseable kind falls back to Village, and the enum name is
                // matched case-insensitively.
                _townViewKind = p.Length > 1 && Enum.TryParse(p[1], true, out SettlementKind k) ? k : SettlementKind.Village;
                _townViewHouse = p.Length > 2 ? p[2] : null;
            }
            else if (arg.StartsWith("--furncheck="))
            {
                var p = arg[12..].Split(',');
                _furnCheckAt = p[0].ToFloat();
                _furnCheckHouse = p.Length > 1 ? p[1] : null;
            }
            else if (arg.StartsWith("--turncheck="))
            {
                var p = arg[12..].Split(',');
                _turnCheckAt = p[0].ToFloat();
                _turnCheckOut = p.Length > 1 ? p[1] : System.IO.Path.GetTempPath();
                // Slots after the output folder form the filter list. With two or fewer slots that
                // list is empty, and without a second slot the output folder is the system temp
                // path.
                _turnCheckOnly = p.Length > 2 ? p[2..] : Array.Empty<string>();
            }
            else if (arg.StartsWith("--blendcheck="))
            {
                var p = arg[13..].Split(',');
                _blendCheckAt = p[0].ToFloat();
                _blendCheckOut = p.Length > 1 ? p[1] : System.IO.Path.GetTempPath();
                // Same layout and defaults as --turncheck, filling the blend-check fields.
                _blendCheckOnly = p.Length > 2 ? p[2..] : Array.Empty<string>();
            }
            else if (arg.StartsWith("--stepcheck="))
            {
                var p = arg[12..].Split(',');
                _stepCheckAt = p[0].ToFloat();
                _stepCheckItem = p.Length > 1 ? p[1] : "wood_steps";
                // Item defaults to wood_steps and the stand value to 0 when their slots are
                // absent.
                _stepCheckStand = p.Length > 2 ? p[2].ToFloat() : 0f;
            }
            else if (arg.StartsWith("--chambercheck=")) _chamberCheckAt = arg[15..].ToFloat();
            else if (arg.StartsWith("--vehiclewalk="))
            {
                var p = arg[14..].Split(',');
                _vehicleWalkAt = p[0].ToFloat();
                _vehicleWalkSpec = p.Length > 1 ? p[1] : "oxe14";
                _vehicleWalkAngle = p.Length > 2 ? p[2].ToFloat() : 0f;
                // Keywords count only from index 3 on, after time, spec and angle, and may come
                // there in any order. IndexOf finds only the first occurrence, so in
                // "5,trace,0,trace" the spec is "trace" and the index found is 1, which leaves
                // tracing off.
                _vehicleWalkTrace = Array.IndexOf(p, "trace") > 2;
                _vehicleWalkDynamic = Array.IndexOf(p, "dynamic") > 2;
                _vehicleWalkFemale = Array.IndexOf(p, "female") > 2;
                _vehicleWalkTripOnly = Array.IndexOf(p, "triponly") > 2;
            }
            else if (arg.StartsWith("--boatdeck="))
            {
                var p = arg[11..].Split(',');
                _boatDeckAt = p[0].ToFloat();
                _boatDeckSpec = p.Length > 1 ? p[1] : "gadda16";
                // Here keywords count from index 2, since only a time and a spec come before them.
                _boatDeckTrace = Array.IndexOf(p, "trace") > 1;
            }
            else if (arg.StartsWith("--window-size="))
            {
                // Size the game window before the screenshot.
                var p = arg[14..].Split('x');
                // Both width and height must parse as integers, e.g. "1280x720"; a malformed value
                // leaves _windowSize untouched.
                if (p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h))
                    _windowSize = new Vector2I(w, h);
            }
            else if (arg.StartsWith("--tentstore-at=")) _tentStoreAt = arg[15..].Split(',')[0].ToFloat();
            else if (arg.StartsWith("--solar-check=")) _solarCheckAt = arg[14..].ToFloat();
            else if (arg.StartsWith("--place-at="))
            {
                var p = arg[11..].Split(',');
                _placeAt = p[0].ToFloat();
                // Item defaults to campfire when only a time is given.
                _placeItem = p.Length > 1 ? p[1] : "campfire";
            }
            else if (arg == "--aimcheck") _aimCheck = true;
            else if (arg == "--headtrace") HeadAimPose.Trace = true;
            else if (arg == "--bodytrace") BodyDynamics.Trace = true;
            else if (arg.StartsWith("--chute-at="))
            {
                var p = arg[11..].Split(',');
                _chuteAt = p[0].ToFloat();
                // Without a second value, the height keeps whatever _chuteHeight already holds.
                _chuteHeight = p.Length > 1 ? p[1].ToFloat() : _chuteHeight;
            }
            else if (arg.StartsWith("--eat-at="))
            {
                var p = arg[9..].Split(',');
                _eatAt = p[0].ToFloat();
                // An omitted item is stored as an empty string rather than null.
                _eatItem = p.Length > 1 ? p[1] : string.Empty;
            }
            else if (arg.StartsWith("--dress-at="))
            {
                var p = arg[11..].Split(',');
                _dressAt = p[0].ToFloat();
                _dressItem = p.Length > 1 ? p[1] : string.Empty;
            }
            else if (arg.StartsWith("--wear-at="))
            {
                var p = arg[10..].Split(',');
                _wearAt = p[0].ToFloat();
                // A missing use count means 0, and negative counts are clamped to 0.
                _wearUses = p.Length > 1 ? Mathf.Max(0, p[1].ToInt()) : 0;
            }
            else if (arg.StartsWith("--salvage-strip=")) // strip N salvage items: "seconds,count"
            {
                var p = arg[16..].Split(',');
                _salvageStripAt = p[0].ToFloat();
                // The count is clamped to at least 1 and only assigned when given; otherwise the
                // field keeps its existing value.
                if (p.Length > 1) _salvageStripCount = Mathf.Max(1, p[1].ToInt());
            }
            else if (arg.StartsWith("--monolith-at=")) _monolithAt = arg[14..].ToFloat();
            else if (arg.StartsWith("--salvage-at=")) _salvageAt = arg[13..].ToFloat();
            else if (arg.StartsWith("--blur-at="))
            {
                var p = arg[10..].Split(',');
                _blurAt = p[0].ToFloat();
                // A missing focus time is stored as -1, the same below-zero off marker the timed
                // fields use.
                _focusAt = p.Length > 1 ? p[1].ToFloat() : -1f;
            }
            else if (arg.StartsWith("--sink-at="))
            {
                var p = arg[10..].Split(',');
                // Both values are needed; with any other count neither the time nor the amount is
                // set.
                if (p.Length == 2) { _sinkAt = p[0].ToFloat(); _sinkBy = p[1].ToFloat(); }
            }
            else if (arg.StartsWith("--ping-at="))
            {
                var p = arg[10..].Split(',');
                // Three parts are required, a time and then an X,Y offset, e.g. "2,10,-5" pings at
                // 2 seconds with offset (10, -5).
                if (p.Length == 3) { _pingAt = p[0].ToFloat(); _pingOffset = new Vector2(p[1].ToFloat(), p[2].ToFloat()); }
            }
            else if (arg.StartsWith("--unequip-at="))
            {
                var p = arg[13..].Split(',');
                _unequipAt = p[0].ToFloat();
                _unequipItem = p.Length > 1 ? p[1] : string.Empty;
            }
            else if (arg.StartsWith("--leave-at=")) _leaveAt = arg[11..].ToFloat();
            else if (arg.StartsWith("--offhand-at="))
            {
                var p = arg[13..].Split(',');
                _offHandAt = p[0].ToFloat();
                // Scheduling the off-hand test also turns on the flashlight pose trace. The item
                // is only replaced when one is named.
                FlashlightPose.Trace = true;
                if (p.Length > 1) _offHandItem = p[1];
            }
            else if (arg.StartsWith("--equip-at="))
            {
                var p = arg[11..].Split(',');
                _equipAt = p[0].ToFloat();
                _equipItem = p.Length > 1 ? p[1] : string.Empty;
            }
            else if (arg.StartsWith("--gun-aim=")) // face the thing shot at a torso / head / limb
            {
                // Only "head" and "limb" are recognised, in any letter case; every other value, a
                // typo included, selects the body zone.
                _gunAimZone = arg[10..].ToLowerInvariant() switch
                {
                    "head" => HitZone.Head,
                    "limb" => HitZone.Limb,
                    _ => HitZone.Body,
                };
            }
            else if (arg == "--first-person") _firstPerson = true;
            else if (arg.StartsWith("--gun=")) _gunItem = arg[6..];
            else if (arg.StartsWith("--gun-mods=")) _gunMods = arg[11..];
            else if (arg.StartsWith("--town-wreck="))
                _townWreck = [.. arg[13..].Split(',').Select(t => t.ToFloat())];
            else if (arg == "--doorgun-tree") _doorGunTree = true;
            else if (arg == "--gun-trace") PlayerController.TraceShots = true;
            else if (arg.StartsWith("--gun-at=")) { _gunAt = arg[9..].ToFloat(); PlayerController.TraceShots = true; }
            else if (arg.StartsWith("--bare-at=")) _bareAt = arg[10..].ToFloat();
            else if (arg.StartsWith("--destroy-respawn-at=")) _destroyRespawnAt = arg[21..].ToFloat();
            else if (arg == "--no-grass") _noGrass = true;
            else if (arg.StartsWith("--hide-node=")) _hideNodes = arg[12..].Split(',', StringSplitOptions.RemoveEmptyEntries);
            else if (arg == "--no-hud") _noHud = true;
            else if (arg == "--seat-probe") AddChild(new SeatProbe { Name = "SeatProbe" });
            else if (arg.StartsWith("--selfkill-at=")) // seconds[,back]
            {
                var p = arg[14..].Split(',');
                _selfKillAt = p[0].ToFloat();
                // Only "back" in the second slot sets the from-behind option; anything else leaves
                // it false.
                _selfKillFromBehind = p.Length > 1 && p[1] == "back";
            }
            else if (arg.StartsWith("--shot-series=")) // fire at these times
                foreach (var t in arg[14..].Split(',', StringSplitOptions.RemoveEmptyEntries)) _shotSeries.Add(t.ToFloat());
            else if (arg == "--animalkill") { _animalKill = true; _wildlife = true; }
            else if (arg.StartsWith("--spawnanimal="))
            {
                // "species[,count=1[,dist=20[,stop=0[,away]]]]"
                var p = arg[14..].Split(',');
                // Each flag appends one group, so several species can be combined. Missing slots
                // give one animal at distance 20 with stop 0, a count below 1 becomes 1, and only
                // the literal "away" in the fifth slot sets the last option.
                _spawnGroups.Add(new SpawnGroup(p[0],
                    p.Length > 1 ? Mathf.Max(1, p[1].ToInt()) : 1,
                    p.Length > 2 ? p[2].ToFloat() : 20f,
                    p.Length > 3 ? p[3].ToFloat() : 0f,
                    p.Length > 4 && p[4] == "away"));
                _wildlife = true;
            }
            else if (arg.StartsWith("--spawnanimal-at="))
            {
                var p = arg[17..].Split(',');
                // A single value sets only X, and Y defaults to 0.
                _spawnCentre = new Vector2(p[0].ToFloat(), p.Length > 1 ? p[1].ToFloat() : 0f);
            }
            else if (arg.StartsWith("--input-at=")) // "seconds:action:value" separated by |
            {
                foreach (var item in arg[11..].Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = item.Split(':');
                    // Items with fewer than three colon parts are skipped, and parts beyond the
                    // third are ignored. For example, "1.5:jump:1" schedules the action jump with
                    // value 1 at 1.5 seconds.
                    if (p.Length >= 3) _inputScript.Add((p[0].ToFloat(), p[1], p[2].ToFloat()));
                }
                // The whole list is re-sorted by time after each flag. List.Sort is not stable, so
                // entries with equal times may end up in either order.
                _inputScript.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            }
            else if (arg.StartsWith("--hold-press=")) // press an action at t, release it at t+secs (e.g. "dig,2,1")
            {
                var p = arg[13..].Split(',');
                _holdAction = p[0];
                // Start defaults to 2 seconds and duration to 1, so "--hold-press=dig" holds dig
                // from 2 to 3 seconds; wildlife is enabled alongside.
                _holdStart = p.Length > 1 ? p[1].ToFloat() : 2f;
                _holdSeconds = p.Length > 2 ? p[2].ToFloat() : 1f;
                _wildlife = true;
            }
            else if (arg == "--trunktrace") _trunkTrace = true;
            else if (arg == "--wildlife-trace") { _trace = true; _wildlife = true; }
            else if (arg == "--look-sun") _lookSun = true;
            else if (arg == "--look-moon") _lookMoon = true;
            else if (arg.StartsWith("--cam-seat=")) _camSeat = arg[11..].Split(',').Select(s => s.ToFloat()).ToArray();
            else if (arg.StartsWith("--cam-vehicle="))
                _camVehicle = (_camVehicle = arg[14..].Split(',').Select(s => s.ToFloat()).ToArray()).Length >= 3 ? _camVehicle : null;
            else if (arg.StartsWith("--cam-player="))
                _camPlayer = (_camPlayer = arg[13..].Split(',').Select(s => s.ToFloat()).ToArray()).Length >= 3 ? _camPlayer : null;
            else if (arg.StartsWith("--dust-at=")) _dustAt = (_dustAt = arg[10..].Split(',').Select(p => p.ToFloat()).ToArray()).Length >= 3 ? _dustAt : null;
            else if (arg == "--tentview") _tentView = true;
            else if (arg.StartsWith("--cam-at="))
                _camAt = (_camAt = arg[9..].Split(',').Select(p => p.ToFloat()).ToArray()).Length == 5 ? _camAt : null;
            else if (arg.StartsWith("--cam-glide="))
                _camGlide = (_camGlide = arg[12..].Split(',').Select(p => p.ToFloat()).ToArray()).Length == 4 ? _camGlide : null;
            else if (arg.StartsWith("--cam-spin=")) _camSpin = arg[11..].ToFloat();
            else if (arg.StartsWith("--cam-dist=")) _camDistance = arg[11..].ToFloat();
            else if (arg.StartsWith("--aim-at="))
            {
                // Each item is "seconds:x,y,z". Items without exactly one colon or without three
                // coordinates are dropped, and the list is not sorted.
                foreach (var item in arg[9..].Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = item.Split(':');
                    var v = p.Length == 2 ? p[1].Split(',') : Array.Empty<string>();
                    if (v.Length == 3)
                        _aimAt.Add((p[0].ToFloat(), new Vector3(v[0].ToFloat(), v[1].ToFloat(), v[2].ToFloat())));
                }
            }
            else if (arg.StartsWith("--cam-angles-at="))
            {
                // "seconds:yaw,pitch|seconds:yaw,pitch", time-keyed like --aim-at.
                foreach (var item in arg[16..].Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = item.Split(':');
                    var v = p.Length == 2 ? p[1].Split(',') : Array.Empty<string>();
                    if (v.Length == 2)
                        _camAnglesAt.Add((p[0].ToFloat(), new Vector2(v[0].ToFloat(), v[1].ToFloat())));
                }
                // The first keyed angle becomes the starting angle only if none is set yet. A
                // --cam-angles given earlier therefore wins, one given later overwrites this, and
                // an empty list leaves the value null.
                _camAngles ??= _camAnglesAt.Count > 0 ? _camAnglesAt[0].Item2 : null;
            }
            else if (arg.StartsWith("--cam-angles="))
            {
                var p = arg[13..].Split(',');
                // Exactly two values, yaw then pitch, are required; any other count is ignored.
                if (p.Length == 2) _camAngles = new Vector2(p[0].ToFloat(), p[1].ToFloat());
            }
        }
        // Below-zero times, empty strings or lists, null values and false switches all count as
        // off here. The node stops processing and skips render timing and presses only when
        // nothing is requested. Flags missing from this test, such as --hold, --press or
        // --cutmode, only act alongside one that is in it.
        if (_shotPath.Length == 0 && _tap.Length == 0 && !_bagCheck && !_wildlife && _selfKillAt < 0f && _commandsAt.Count == 0 && _respawnTimes.Count == 0 && _placeAt < 0f && _solarCheckAt < 0f && _tentStoreAt < 0f && _stepCheckAt < 0f && _vehicleWalkAt < 0f && _boatDeckAt < 0f && _chamberCheckAt < 0f && _doorCheckAt < 0f && _furnCheckAt < 0f && _townViewAt < 0f && _townWreck.Length == 0 && _stairsAt < 0f && _mobStairsAt < 0f && _mobFollowAt < 0f && _equipAt < 0f && _offHandAt < 0f && _bareAt < 0f && _unequipAt < 0f && _leaveAt < 0f && _salvageAt < 0f && _monolithAt < 0f && _salvageStripAt < 0f && _wearAt < 0f && _dressAt < 0f && _eatAt < 0f && _chuteAt < 0f && !_treeCheck && !_treePersist && !_buildCheck && _buildShowAt < 0f && _doorSwingAt < 0f && _hutShowAt < 0f && _paintShowAt < 0f && _wallpaperShowAt < 0f && _undermineAt < 0f && !_rockCheck && !_depositCheck && _digAt < 0f && _cutAt < 0f && !_trunkTrace && _craftRecipe.Length == 0
            && _mouseAt is null && _clicks.Count == 0 && _blurAt < 0f && _blendCheckAt < 0f && _turnCheckAt < 0f)
        { SetProcess(false); return; }
        // Measure GPU render time each frame.
        RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        // Each listed action is pressed once here and stays down, since Input.ActionPress holds it
        // until a matching release. Names missing from the input map are reported as errors
        // instead of pressed.
        foreach (var action in _press)
            if (InputMap.HasAction(action)) Input.ActionPress(action);
            else GD.PrintErr($"CAPTURE unknown action '{action}'");
    }
}
