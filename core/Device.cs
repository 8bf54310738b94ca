namespace OaPlatform.Core;

/// One phone as `adb devices -l` reports it; Model is "Android" when adb gives none.
public sealed record Device(string Serial, string Status, string Model)
{
    public bool Ready => Status == "device";
}
