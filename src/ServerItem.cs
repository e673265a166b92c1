namespace DalreLix;

/// <summary>One server of the subscription: its vless:// link, id and display name.</summary>
public sealed class ServerItem
{
    public string Guid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Uri { get; set; } = "";
}
