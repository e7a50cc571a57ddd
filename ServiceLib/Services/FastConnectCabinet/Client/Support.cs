namespace ServiceLib.Services.FastConnectCabinet.Client.Support;

/// <summary>The body of a new ticket.</summary>
public record TicketRequest(string Subject, string Message);

/// <summary>The body of a reply in a ticket.</summary>
public record TicketReply(string Message);

/// <summary>The body of a review: a rating of 1–5 and the text.</summary>
public record ReviewRequest(int Rating, string Text);
