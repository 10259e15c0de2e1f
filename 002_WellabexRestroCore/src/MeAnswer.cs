/*
 * Carries a success flag, a message and a Me result.
 */
namespace Wellabex.Restro.Core;

public sealed class MeAnswer { public bool Success { get; set; } public string Message { get; set; } public Me Me { get; set; } }
