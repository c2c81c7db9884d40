using System.Text.Json;

namespace EvvaDex.Core;

public sealed class RadioLibrary
{
	// RadioView's texts: "Your 200 favourites are full", "Your 200 custom stations are full"; Recently Played keeps as many.
	private const int Limit = 200;

	public List<RadioStation> Favourites { get; init; } = [];
	public List<RadioStation> Recent { get; init; } = [];
	public List<RadioStation> Custom { get; init; } = [];

	public static RadioLibrary Restore(string? saved)
	{
		if (string.IsNullOrWhiteSpace(saved)) return new();
		// Saved data that cannot be read throws JsonException, so the caller can keep it rather than save an empty library over it.
		return JsonSerializer.Deserialize<RadioLibrary>(saved) ?? new();
	}

	public string Serialize() => JsonSerializer.Serialize(this);

	public void Played(RadioStation station)
	{
		// Removing first keeps each station once and moves a replayed one to the front.
		Recent.RemoveAll(s => s.Id == station.Id);
		Recent.Insert(0, station);
		// The oldest entries beyond 200 are dropped from the end.
		if (Recent.Count > Limit) Recent.RemoveRange(Limit, Recent.Count - Limit);
	}

	public bool ToggleFavourite(RadioStation station)
	{
		// True both when removing and when adding; false only when the list is full.
		if (Favourites.RemoveAll(s => s.Id == station.Id) > 0) return true;
		if (Favourites.Count >= Limit) return false;
		Favourites.Add(station);
		return true;
	}

	public bool SaveCustom(RadioStation station)
	{
		var index = Custom.FindIndex(s => s.Id == station.Id);
		// Editing an existing custom station is allowed even when the list is full.
		if (index >= 0) Custom[index] = station;
		else if (Custom.Count >= Limit) return false;
		else Custom.Add(station);
		return true;
	}

	public void RemoveCustom(string id)
	{
		// A removed custom station also leaves favourites and recent.
		Custom.RemoveAll(s => s.Id == id);
		Favourites.RemoveAll(s => s.Id == id);
		Recent.RemoveAll(s => s.Id == id);
	}
}
