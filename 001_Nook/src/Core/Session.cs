/*
 * Immutable positional records; SessionInfo pairs one Account with a list of WorkspaceRef entries.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Nook.Core;

/// <summary>
/// PlatformAdmin is nullable, so an unset value stays distinct from false.
/// </summary>
public record Account(int Id, string Email, string Name, bool? PlatformAdmin);
public record WorkspaceRef(string Id, string Name, string Slug);
public record SessionInfo(Account Account, List<WorkspaceRef> Workspaces);
