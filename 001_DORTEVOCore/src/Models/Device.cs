/*
 * Device record with id, token, platform, and ban and enrollment flags.
 */
namespace DORTEVO.Core.Models;

public sealed record Device(string Id, string Token, string Platform, bool IsBanned, bool IsEnrolled);
