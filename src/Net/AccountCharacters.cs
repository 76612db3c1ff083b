using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;

namespace Zalteno.Core.Net;

/// <summary>
/// Officials live on the MASTER. This keeps this machine's list of them in step with your account
/// there, and speaks for that account to the master: ticket to a server, make one, delete one, how
/// far one has got.
/// </summary>
public static class AccountCharacters
{
    public const string NotSignedIn =
        "This is an official server: sign in to your Zalteno account first (main menu → ACCOUNT).";
    public const string NeedsOfficial =
        "This is an official server: only an official survivor can join it. " +
        "Choose or create one under SURVIVORS.";
    public const string CreateNotSignedIn =
        "Sign in to your Zalteno account first (main menu → ACCOUNT): official survivors live on your account.";

    /// <summary>The list changed: the main menu, which may be showing it, asks again.</summary>
    public static event System.Action? Synced;

    /// <summary>
    /// The master's ticket for joining `server` as this survivor, or the line the player is shown.
    /// </summary>
    public static async Task<(string Ticket, string Error)> TicketForAsync(CharacterProfile character, string server)
    {
        // Only an official survivor gets a ticket.
        if (!character.IsOfficial) return (string.Empty, NeedsOfficial);
        if (!Net.PlayerLogin.SignedIn) return (string.Empty, NotSignedIn);
        // The ticket names the signed-in account, so the survivor has to belong to it.
        if (character.AccountSubject != Net.PlayerLogin.Subject)
            return (string.Empty, "This survivor belongs to another account than the one signed in.");
        var (bearer, tokenError) = await Net.PlayerLogin.AccessTokenAsync();
        // SignedIn is read again after the await, so if the account is no longer signed in the
        // player sees the sign-in line rather than the token error.
        if (bearer.Length == 0)
            return (string.Empty, Net.PlayerLogin.SignedIn ? tokenError : NotSignedIn);
        var (ticket, error, status) = await Net.MasterServer.RequestJoinTicketAsync(bearer, server,
            character.AccountCharacterId);
        if (ticket.Length > 0) return (ticket, string.Empty);
        // The master no longer knows this survivor: the list on this machine is asked again.
        if (status == 404 && !error.Contains("server not found", StringComparison.OrdinalIgnoreCase))
        {
            // The sync's own result is ignored; the player gets this line whether or not the list
            // could be refreshed.
            await SyncAsync();
            return (string.Empty, "This survivor is no longer on your account.");
        }
        // A 404 naming the server concerns `server`, not the survivor, so it passes through with
        // the master's own text, like every other failure.
        return (string.Empty, error);
    }

    /// <summary>Make a new official survivor on the account. The appearance is sanitised first.</summary>
    public static async Task<(CharacterProfile? Character, string Error)> CreateAsync(string name,
        BodyType body, Appearance look)
    {
        if (!Net.PlayerLogin.SignedIn) return (null, CreateNotSignedIn);
        var (bearer, tokenError) = await Net.PlayerLogin.AccessTokenAsync();
        if (bearer.Length == 0) return (null, Net.PlayerLogin.SignedIn ? tokenError : CreateNotSignedIn);
        // The sanitised name and look are both sent and kept here, so this machine's copy matches
        // what the master was given.
        var clean = CharacterProfile.SanitiseName(name);
        var look_ = look.Sanitised();
        var (id, error, refusesSide) =
            await Net.MasterServer.CreateAccountCharacterAsync(bearer, clean, (int)body, look_.ToWire());
        if (id.Length == 0)
            return (null, refusesSide ? $"Your account cannot take this survivor: {error}" : error);
        // The creation time comes from this machine's clock; a later SyncAsync keeps the master's
        // CreatedUnix in its place.
        var character = CharacterStore.KeepOfficial(Net.PlayerLogin.Subject, id, clean, body, look_,
            (long)Godot.Time.GetUnixTimeFromSystem());
        Godot.GD.Print($"[account] official survivor {clean} made ({id})");
        return (character, string.Empty);
    }

    /// <summary>
    /// How far an account survivor has got, or an apology, for the row in the list.
    /// </summary>
    public static async Task<(string Line, string Error)> OnlineSummaryAsync(CharacterProfile character)
    {
        if (!CharacterStore.CanPlayOfficial(character)) return (string.Empty, "sign in to see it");
        var (bearer, tokenError) = await Net.PlayerLogin.AccessTokenAsync();
        if (bearer.Length == 0) return (string.Empty, tokenError);
        var (state, error, status) = await Net.MasterServer.GetAccountCharacterStateAsync(bearer,
            character.AccountCharacterId);
        // A 404 gets a short line for the row rather than the master's text.
        if (error.Length > 0) return (string.Empty, status == 404 ? "not available" : error);
        return (OfficialProgress.Summary(state), string.Empty);
    }

    /// <summary>
    /// Perish your own official for good: the master forgets it and the local list drops it too.
    /// Empty string on success.
    /// </summary>
    public static async Task<string> DeleteAsync(CharacterProfile character)
    {
        if (!character.IsOfficial) return "Not an official survivor.";
        if (!CharacterStore.CanPlayOfficial(character))
            return "Sign in to the account this survivor belongs to before deleting it.";
        var (bearer, tokenError) = await Net.PlayerLogin.AccessTokenAsync();
        if (bearer.Length == 0) return tokenError;
        var (ok, error, gone) = await Net.MasterServer.DeleteAccountCharacterAsync(bearer,
            character.AccountCharacterId);
        // `gone` means the master already lacked it, which counts as success, so the local entry
        // is still dropped.
        if (!ok && !gone) return error;
        CharacterStore.ForgetOfficial(character.Id);
        Godot.GD.Print($"[account] official survivor {character.Name} deleted " +
            $"({character.AccountCharacterId})");
        return string.Empty;
    }

    /// <summary>
    /// Ask the master for this account's survivors and make this machine's official list
    /// match: names, look and age refreshed, and anything removed outside this machine
    /// forgotten. Returns an empty string, or a player-facing error when the master could
    /// not be reached or did not answer plainly; never speaks while signed out.
    /// </summary>
    public static async Task<string> SyncAsync()
    {
        // Signed out, there is no list to match, and it stays quiet so callers show nothing.
        if (!Net.PlayerLogin.SignedIn) return string.Empty;
        // Taken before any await so a sign-out or account switch in flight can be detected
        // afterwards.
        var subject = Net.PlayerLogin.Subject;
        var (bearer, tokenError) = await Net.PlayerLogin.AccessTokenAsync();
        if (bearer.Length == 0) return tokenError;
        var (online, error) = await Net.MasterServer.ListAccountCharactersAsync(bearer);
        // Signed out while this was in flight: the list belonged to the account that left.
        if (online == null || Net.PlayerLogin.Subject != subject) return error;
        // Forget the ones gone from the account before keeping the online ones.
        foreach (var id in StaleOfficial(CharacterStore.All, subject, online))
            CharacterStore.ForgetOfficial(id);
        foreach (var character in online)
        {
            var body = (BodyType)character.Body;
            CharacterStore.KeepOfficial(subject, character.Id, character.Name, body,
                Appearance.FromWire(character.LookWire, body), character.CreatedUnix);
        }
        // Raised only after a full match, never on an error or a switched account.
        Synced?.Invoke();
        return string.Empty;
    }

    /// <summary>
    /// Which of this machine's official characters belong to `subject` but are no longer among
    /// `online`: gone from the account outside this machine, and forgotten here.
    /// </summary>
    public static IEnumerable<string> StaleOfficial(IEnumerable<CharacterProfile> kept, string subject,
        IEnumerable<AccountCharacter> online)
    {
        // Ids match regardless of case, so "AbC" from the master is taken as the kept "abc".
        var have = new HashSet<string>(online.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);
        // Only this subject's officials are candidates; other accounts' and local survivors are
        // never dropped. ToList copies the result, so the caller can forget entries from
        // CharacterStore.All while walking it.
        return kept.Where(c => c.IsOfficial && c.AccountSubject == subject &&
            !have.Contains(c.AccountCharacterId)).Select(c => c.Id).ToList();
    }
}
