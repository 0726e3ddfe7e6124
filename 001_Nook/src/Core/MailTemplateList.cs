/*
 * Carries a list of MailTemplate values as this record's only member.
 */
using System.Collections.Generic;

namespace Nook.Core;

public record MailTemplateList(List<MailTemplate> Templates);
