/// <summary>
/// Deserialized from Runtime/Config.json with default System.Text.Json options. JSON names must
/// match these properties exactly, including case.
/// </summary>
public class TunnelEntry
{
    public string PcName { get; set; }
    public string AuthToken { get; set; }
    public string Passcode { get; set; }
}
