namespace Nook.Core;

// A single matching rule: the field to look at and the text it must contain
public record MailRuleCondition(string Field, string Contains);
