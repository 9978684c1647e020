// Stand-in for the game's YesNoPopup (a question with Yes and No buttons); Yes (test-facing)
// presses Yes.
using System;

public class YesNoPopup : PopupBase
{
    private readonly Action m_yesCallback;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool centerText = true, bool localizeText = true)
        : base(header, text)
    {
        m_yesCallback = yesCallback;
    }

    public void Yes() => m_yesCallback?.Invoke();
}
