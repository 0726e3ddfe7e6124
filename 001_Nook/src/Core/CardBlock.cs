/*
 * Immutable records model a card built from typed blocks, and a forwarded item whose sender is
 * kept as raw JSON.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Nook.Core;

public record CardBlock(string Type, string? Text = null, List<CardField>? Fields = null, List<CardButton>? Buttons = null);
 public record Card(string Title, string Color, string Text, List<CardBlock>? Blocks = null);
 /// <summary>
 /// Only the trailing parameters have defaults, so callers must still pass AuthorName and Origin,
 /// even as null.
 /// </summary>
 public record Forward(
	string Kind,
	string Subject,
	string Text,
	string Body,
	string? AuthorName,
	string? Origin,
	JsonElement? From = null,
	long? At = null,
	bool? Truncated = null,
	string? EmailId = null,
	List<SharedEmailPart>? Attachments = null);
