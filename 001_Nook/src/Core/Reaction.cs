/*
 * Holds one emoji string together with a list of integer user ids.
 */
namespace Nook.Core;

public record Reaction(string Emoji, List<int> UserIds);
