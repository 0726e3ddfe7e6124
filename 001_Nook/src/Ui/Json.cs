/*
 * Immutable record shapes for UI payloads, several wrapping one Core value such as a bot, group
 * list or workspace.
 */
using System.Collections.Generic;
using Nook.Core;

namespace Nook.Ui;

public record BotCreated(BotInfo Bot, string Url);

public record BotUrl(string Url);

public record GroupList(List<UserGroup> Groups);

public record WorkspaceEnvelope(WorkspaceInfo Workspace);

public record AddressCheck(bool? Ok, string? Problem);

public record DeletePreview(int? Dms, int? DmMessages, int? OtherMessages);

public record SlugInfo(string? Id, string? Slug);
/// <summary>
/// Mirrors WorkspaceEnvelope's Workspace member, but holds only a nullable id and slug.
/// </summary>
public record SlugEnvelope(SlugInfo Workspace);
