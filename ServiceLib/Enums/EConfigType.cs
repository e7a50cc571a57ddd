namespace ServiceLib.Enums;

/// <summary>The protocol of a profile; the names print as the window shows them (VLESS, TROJAN).</summary>
public enum EConfigType
{
    VLESS,
    Trojan
}
