namespace RemoteSupport.App.Services;

public enum RemoteKeyDownRoute
{
    /// <summary>Send the physical key to the remote PC.</summary>
    Forward,

    /// <summary>Commit the text being composed first, then send the key.</summary>
    CommitThenForward,

    /// <summary>Keep the key local: the IME or the text box turns it into text, which is mirrored
    /// to the remote PC as text.</summary>
    LocalTextInput,
}

/// <summary>
/// Decides what the supporter's keyboard sink does with a key-down. Text is typed locally and sent
/// as text, so the supporter's own layout and IME (Korean composition) apply; command keys and
/// chords go to the remote PC as physical keys.
/// </summary>
public static class RemoteKeyboardInputRouting
{
    public static RemoteKeyDownRoute DetermineKeyDownRoute(
        bool isTextCompositionActive,
        int virtualKey,
        bool isModifierKey,
        bool keyIsProcessImeAction,
        bool isInputMethodKey,
        bool hasCommandModifier,
        bool isTextProducingKey)
    {
        // Keys the IME consumes, its mode keys, and keys with no virtual key stay with the IME.
        if (keyIsProcessImeAction || isInputMethodKey || virtualKey <= 0)
            return RemoteKeyDownRoute.LocalTextInput;

        // A modifier alone changes no text, so it is sent without ending the composition.
        if (isModifierKey)
            return RemoteKeyDownRoute.Forward;

        // Plain text keys produce text locally, also while composing.
        if (isTextProducingKey && !hasCommandModifier)
            return RemoteKeyDownRoute.LocalTextInput;

        // Command keys (Enter, arrows, shortcuts) would act before the composed text arrives, so
        // the composition is committed first.
        return isTextCompositionActive
            ? RemoteKeyDownRoute.CommitThenForward
            : RemoteKeyDownRoute.Forward;
    }
}
