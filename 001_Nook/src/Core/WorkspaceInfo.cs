/*
 * Value-equal workspace record; its last three properties default to null when callers omit them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nook.Core
{
    public record WorkspaceInfo(string Name, string LogoUrl, string Accent, string? SidebarTheme = null, bool? LarkApp = null, WorkingHours? WorkingHours = null);
}
