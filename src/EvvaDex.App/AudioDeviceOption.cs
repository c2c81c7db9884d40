/*
 * An audio output choice whose list text is its Description.
 */
namespace EvvaDex.App;

public sealed record AudioDeviceOption(string? DeviceIdentifier, string Description)
{
    public override string ToString() => Description;
}
