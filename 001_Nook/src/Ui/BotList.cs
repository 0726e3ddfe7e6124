namespace Nook.Ui;

// The bots as the server lists them.
public record BotList(List<BotInfo> Bots);
/// <summary>
/// Every field but Id may be left out by the server and arrive as null.
/// </summary>
public record BotInfo(int Id, string? Name, string? Icon, int? ChannelId, int? CalendarId, bool? Disabled, long? LastUsedAt);
