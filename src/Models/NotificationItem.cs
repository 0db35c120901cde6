/*
 * A notification's text paired with the Avalonia brush used to color it.
 */
using Avalonia.Media;

namespace EImza.Models;

public record NotificationItem(string Text, IBrush Color);
