/*
 * Exercises FavouriteServers, a list whose entries each carry a name and up to three handles: a
 * list key, an invite code and a LAN address. Add, Contains, Find and Remove match an entry by any
 * one of its handles. Invite codes match regardless of case. A call with every handle empty
 * matches or adds nothing. Refresh only updates entries already in the list and returns true just
 * when it learned something new. ToJson and FromJson round-trip the list, and FromJson turns
 * unreadable or null text into an empty list.
 */
using Zalteno.Core.App;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The saved list of favourite servers (see FavouriteServers): finding, refreshing and storing them.
/// </summary>
public static class FavouriteServersTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("a favourite is found again by its list key, invite code or LAN address", FoundByAnyHandle);
		suite.Test("a favourite seen again learns its new handles and name", RefreshLearns);
		suite.Test("favourites survive the file, and a damaged file reads as none", FileRoundTrip);
	}

	private static void FoundByAnyHandle()
	{
		var list = new FavouriteServers();
		// With all three handles empty, Add returns false, since nothing could ever find such an
		// entry again.
		SelfTest.Assert.False(list.Add("", "", "", "Nameless"), "a server with no handle cannot be a favourite");

		SelfTest.Assert.True(list.Add("key1", "", "", "Online one"), "added by list key");
		// This entry has an invite code and a LAN address but no list key; later checks find it
		// and remove it by either handle.
		SelfTest.Assert.True(list.Add("", "K7M-2QP", "192.168.1.5:7777", "LAN one"), "added by LAN handles");
		SelfTest.Assert.Equal(2, list.Items.Count, "two favourites");

		SelfTest.Assert.True(list.Contains("key1", "", ""), "list key matches");
		// The lowercase code here is checked against the uppercase code given to Add, which shows
		// invite codes are matched without regard to case.
		SelfTest.Assert.True(list.Contains("", "k7m-2qp", ""), "invite code matches, case ignored");
		SelfTest.Assert.True(list.Contains("", "", "192.168.1.5:7777"), "LAN address matches");
		SelfTest.Assert.False(list.Contains("key2", "ABC-DEF", "10.0.0.1:7777"), "another server does not");
		SelfTest.Assert.False(list.Contains("", "", ""), "no handles match nothing");

		// Adding the same game again is a rename, not a second favourite.
		SelfTest.Assert.True(list.Add("key1", "", "", "Online one, renamed"), "adding it again");
		// The count stays at 2 because Add, given a key already in the list, updates that entry's
		// name.
		SelfTest.Assert.Equal(2, list.Items.Count, "is not a second favourite");
		SelfTest.Assert.Equal("Online one, renamed", list.Find("key1", "", "")!.Name, "it takes the new name");

		// And either handle is enough to remove it.
		SelfTest.Assert.True(list.Remove("", "K7M-2QP", ""), "removed by invite code");
		// After removal by invite code the entry no longer answers to its LAN address either,
		// which shows both handles belonged to one entry.
		SelfTest.Assert.False(list.Contains("", "", "192.168.1.5:7777"), "gone by every handle");
		SelfTest.Assert.False(list.Remove("", "K7M-2QP", ""), "removing twice says it was not there");
	}

	private static void RefreshLearns()
	{
		var list = new FavouriteServers();
		list.Add("", "K7M-2QP", "192.168.1.5:7777", "Home");

		// A game this list does not know about is not added by being seen.
		SelfTest.Assert.False(list.Refresh("other", "", "", "Other"), "a server that is not a favourite is not added");
		SelfTest.Assert.Equal(1, list.Items.Count, "still one");

		// Seen again online: it learns its list key and its (possibly new) name.
		SelfTest.Assert.True(list.Refresh("key9", "K7M-2QP", "", "Home server"), "learns the list key and the new name");
		// A second, identical Refresh returns false because the key and name already match, so the
		// return value reports only new information.
		SelfTest.Assert.False(list.Refresh("key9", "K7M-2QP", "", "Home server"), "nothing new the second time");

		// Items[0] is the single entry added by invite code and LAN address, which Refresh matched
		// by its invite code.
		FavouriteServer learned = list.Items[0];
		SelfTest.Assert.Equal("key9", learned.Key, "keeps the list key");
		SelfTest.Assert.Equal("192.168.1.5:7777", learned.LanAddress, "keeps the LAN address it had");
		// Contains by list key alone now succeeds, which it could not do before the Refresh.
		SelfTest.Assert.True(list.Contains("key9", "", ""), "so it is found from outside the LAN too");
	}

	private static void FileRoundTrip()
	{
		var list = new FavouriteServers();
		list.Add("key1", "", "", "Online one");
		list.Add("", "K7M-2QP", "192.168.1.5:7777", "LAN one");

		// The round trip goes through ToJson and then FromJson, and the checks below compare the
		// entries themselves with Assert.Equal.
		FavouriteServers read = FavouriteServers.FromJson(list.ToJson());
		SelfTest.Assert.Equal(2, read.Items.Count, "both read back");
		SelfTest.Assert.Equal(list.Items[0], read.Items[0], "first unchanged");
		SelfTest.Assert.Equal(list.Items[1], read.Items[1], "second unchanged");

		SelfTest.Assert.Equal(0, FavouriteServers.FromJson("{ not json").Items.Count, "damaged text reads as none");
		SelfTest.Assert.Equal(0, FavouriteServers.FromJson(null).Items.Count, "no file reads as none");
		// Of the two entries here, the one with only a key is kept and the empty object is
		// dropped, which leaves a count of 1.
		SelfTest.Assert.Equal(1, FavouriteServers.FromJson("{\"servers\":[{\"key\":\"k\"},{}]}").Items.Count,
			"an entry with missing fields keeps what it has, an empty one is dropped");
	}
}
