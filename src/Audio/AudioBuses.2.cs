namespace Zalteno.Core.Audio;

using Godot;

// Named buses instead of everything riding Master, so each can get its own volume.
//
// Idempotent: a bus that already exists is left as it is.
public static class AudioBuses {
    public const string Master = "Master";
    public const string Music = "Music";
    public const string Sfx = "SFX";
    public const string Ambient = "Ambient";

    public static void Ensure() {
        Add(Music);
        Add(Sfx);
        Add(Ambient);
    }

    static void Add(string name) {
        // A negative index means no bus by that name exists yet.
        if (Godot.AudioServer.GetBusIndex(name) >= 0) return;

        // Appends at the end, after every existing bus, Master included.
        int index = Godot.AudioServer.BusCount;
        Godot.AudioServer.AddBus(index);
        Godot.AudioServer.SetBusName(index, name);

        // Everything folds into Master.
        Godot.AudioServer.SetBusSend(index, Master);
    }
}
