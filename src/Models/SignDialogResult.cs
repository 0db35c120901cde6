/*
 * Record wrapping a single SignResultData as a signing dialog's result.
 */
namespace EImza.Models;

public record SignDialogResult(SignResultData SignData);
