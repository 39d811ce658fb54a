/*
 * An immutable record of an update's id, version, notes, size, hash, signature and download URL.
 */
namespace Bralalin.Windows.Core;

public sealed record UpdateInfo(int Id, string Version, string Notes, long Size, string Sha256, string Signature, string DownloadUrl);
