namespace ServiceLib.Services.FastConnectCabinet.Client.Notifications;

/// <summary>The body that saves notification settings: key → on/off.</summary>
public record NotificationSettingsUpdate(Dictionary<string, object?> Settings);
