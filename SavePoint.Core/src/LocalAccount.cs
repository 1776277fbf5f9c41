/*
 * Describes one local account for AccountGuard, which matches names case-insensitively and counts
 * only enabled admins as remaining administrators.
 */
namespace SavePoint.Core;

public record LocalAccount(string Name, bool Enabled, bool IsAdmin);
