/*
 * Immutable value records pairing a label with a value, and button text with a URL.
 */
namespace Nook.Core;

public record CardField(string Label, string Value);
public record CardButton(string Text, string Url);
