// Stand-in for the game's YesNoPopup (a question with Yes and No buttons); Yes and No (test-facing)
// press the buttons.
using System;

public class YesNoPopup : PopupBase
{
    private readonly Action m_yesCallback;
    private readonly Action m_noCallback;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool centerText = true, bool localizeText = true)
        : base(header, text)
    {
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }

    public void Yes() => m_yesCallback?.Invoke();

    public void No() => m_noCallback?.Invoke();
}
