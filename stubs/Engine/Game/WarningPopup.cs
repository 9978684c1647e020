// Stand-in for the game's WarningPopup (a message with an OK button); Ok (test-facing) presses OK.
using System;

public class WarningPopup : PopupBase
{
    private readonly Action m_okCallback;

    public WarningPopup(string header, string text, Action okButtonPressedCallback, bool centerText = true)
        : base(header, text)
    {
        m_okCallback = okButtonPressedCallback;
    }

    public void Ok() => m_okCallback?.Invoke();
}
