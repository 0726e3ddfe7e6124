/*
 * Immutable records describe a signature preview: HTML templates, pronoun and social choices, and
 * starting field values, all grouped in SignaturePreview.
 */
using System.Collections.Generic;

namespace Nook.Core;

public record SignatureDesign(string Id, string Name, string Html);

public record SignatureOption(string Id, string Name);

public record SignatureOptions(List<string> Pronouns, List<SignatureOption> Socials);

/// <summary>
/// HasPhoto and HasLogo are flags for whether a photo or logo is present.
/// </summary>
public record SignatureDefaults(
    string Name,
    string JobTitle,
    string Company,
    string Accent,
    bool HasPhoto,
    bool HasLogo);

public record SignaturePreview(
    List<SignatureDesign> Templates,
    SignatureOptions Options,
    SignatureDefaults Defaults);
