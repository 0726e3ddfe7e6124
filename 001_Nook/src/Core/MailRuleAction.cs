namespace Nook.Core;

// What a rule does to the messages it matches, and the folder it uses where it needs one
public record MailRuleAction(string Type, string Folder);
