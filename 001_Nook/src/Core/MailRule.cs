using System.Collections.Generic;

namespace Nook.Core;

// An inbox rule. Conditions list what a message must match, Action is what to do with it, Enabled
// switches the rule off without losing it.
public record MailRule(int Id, string Name, bool Enabled, List<MailRuleCondition> Conditions, MailRuleAction Action, int? Applied);

// The accounts rules in order
public record MailRuleList(List<MailRule> Rules, int? Moved = null);
