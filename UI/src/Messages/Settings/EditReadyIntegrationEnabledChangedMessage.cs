using CommunityToolkit.Mvvm.Messaging.Messages;

namespace UI.Messages.Settings;

/// <summary>
/// Raised after the Edit Ready integration setting changes.
/// </summary>
public class EditReadyIntegrationEnabledChangedMessage : ValueChangedMessage<bool>
{
    /// <inheritdoc cref="ValueChangedMessage{T}.ValueChangedMessage(T)"/>
    public EditReadyIntegrationEnabledChangedMessage(bool value) : base(value)
    {
    }
}
