/*
 * Reports terminals as unsupported, and Start always throws PlatformNotSupportedException, so
 * callers must check IsSupported before starting a session.
 */
using NorlaRix.Core.Abstractions;

namespace NorlaRix.Core.Common;

public sealed class NoopTerminalSessionFactory : ITerminalSessionFactory
{
	public bool IsSupported => false;

	public ITerminalSession Start(TerminalStartInfo info, EventHandler<TerminalOutputEventArgs> onOutput)
		=> throw new PlatformNotSupportedException(
			"No pseudo-terminal implementation is registered for this platform. Check ITerminalSessionFactory.IsSupported before calling Start.");
}
