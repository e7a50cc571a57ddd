namespace ServiceLib.Enums;

/// <summary>What <c>SysProxyHandler.UpdateSysProxy</c> does with the Windows system proxy.</summary>
public enum ESysProxyType
{
    ForcedClear,
    ForcedChange
}
