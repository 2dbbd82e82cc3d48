/*
 * Pairs a sign-in method's key with the label shown for it.
 */
namespace DORTEVO.Core.ViewModels;

public sealed record SignInMethod(string Key, string Label);
