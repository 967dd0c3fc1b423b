/*
 * Declares immutable positional records that carry lease, bootstrap and session values, with no
 * logic of their own.
 */
using System;

namespace IntegratedManagement.Shared;

/// <summary>
/// Record equality compares MenuPaths by array reference, not by content, so two leases with equal
/// paths in separate arrays are unequal.
/// </summary>
internal sealed record RuntimeLease(int Version, string Purpose, long CustomerNo, string MachineCode, string PublicKey, string TlsSha256, long OwnerUserId, string Tier, bool EmployeeLogin, bool MiniProgramLogin, string[] MenuPaths, string PolicyVersion, long IssuedAt, long ExpiresAt, long LicenseExpiresAt, string Nonce);
internal sealed record LeaseReply(string Lease);
internal sealed record SecurityBootstrap(string Lease, int HttpsPort);
internal sealed record SessionHello(string Instance, string Nonce);
internal sealed record SessionReply(string SessionId, string Secret, string Nonce, string Signature, string Lease);
internal sealed record SessionRenew(string Nonce);
