using Nook.Core;

namespace Nook.Ui;

/// <summary>What the reader's reply, reply-all and forward buttons open the composer from.</summary>
public record ComposeSeed(bool Reply, int Account, MailMessage Message, bool All = false);
