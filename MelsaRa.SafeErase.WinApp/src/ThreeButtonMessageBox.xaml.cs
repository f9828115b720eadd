using System;
using System.Windows;
using System.Windows.Input;
using MelsaRa.SafeErase.Function.Orchestration;
using MelsaRa.SafeErase.Function.Orchestration.Commands;
using MelsaRa.SafeErase.WinApp.Services.Migration;
using MelsaRa.Shared.Lib.UI.Support;
using static MelsaRa.SafeErase.Function.Orchestration.MessageChannel;

namespace MelsaRa.SafeErase.WinApp
{
  public partial class ThreeButtonMessageBox
  {
    public bool rememberDecision;
    public static QuestionParameter _parameter;
    public static ThreeButtonMessageBox Box;

    // _parameter is static and can already belong to a later dialog,
    // so keep this window's own question here.
    readonly QuestionParameter _ownParameter;

    // The first answer is authoritative; later ones are ignored.
    bool _answered;

    /// <summary>
    /// Publishes the newest dialog through the static _parameter and Box, while _ownParameter stays
    /// fixed for this instance's cancel answer.
    /// </summary>
    public ThreeButtonMessageBox(QuestionParameter parameter)
    {
      _parameter = parameter;
      _ownParameter = parameter;
      Box = this;
      InitializeComponent();
      WindowEx.CenterWindow(this);
    }

    /// <summary>
    /// Reads this window's own question through a local _parameter, since the static _parameter
    /// may already belong to a later dialog.
    /// </summary>
    void Window_Loaded(object sender, RoutedEventArgs e)
    {
      var _parameter = _ownParameter;
      Title = _parameter.Caption;
      if (_parameter.SecondMessageText == null)
      {
        TextBlockHelper.SetFormattedText(MessageText, _parameter.MessageText);
      }
      else
      {
        TextBlockHelper.SetFormattedText(MessageText, _parameter.MessageText + Environment.NewLine + _parameter.SecondMessageText);
      }

      if (_parameter.ShowRememberchk)
      {
        chkRememberDecision.Content = MelsaRa.SafeErase.Resources.Properties.Strings.RememberDecision;
        chkRememberDecision.Visibility = Visibility.Visible;
      }
      else
      {
        // Keeps the flag false when the checkbox stays hidden, so no earlier value carries over.
        rememberDecision = false;
      }

      // Right, middle and left map to No, Yes and Other; the order of these calls has no effect.
      SetButton(NoButton, _parameter.ButtonRightText, _parameter.ButtonRightResult);
      SetButton(YesButton, _parameter.ButtonMiddleText, _parameter.ButtonMiddleResult);
      SetButton(OtherButton, _parameter.ButtonLeftText, _parameter.ButtonLeftResult);

      switch (_parameter.MessageIcon)
      {
        case EIcon.Question:
          Question.Visibility = Visibility.Visible;
          break;
        case EIcon.Error:
          Error.Visibility = Visibility.Visible;
          break;
        case EIcon.Warning:
          Warning.Visibility = Visibility.Visible;
          break;
        default:
          Information.Visibility = Visibility.Visible;
          break;
      }
    }

    static void SetButton(System.Windows.Controls.Button button, string buttonText, string buttonResult)
    {
      // Only an empty string hides the button; its text and result are still assigned, so a hidden
      // button keeps its CommandParameter.
      if (buttonText == "")
      {
        button.Visibility = Visibility.Collapsed;
      }

      button.Content = buttonText;
      button.CommandParameter = buttonResult;
    }

    void OtherButton_Click(object sender, EventArgs e)
    {
      Answer(OtherButton.CommandParameter?.ToString());
    }

    void NoButton_Click(object sender, EventArgs e)
    {
      Answer(NoButton.CommandParameter?.ToString());
    }

    void YesButton_Click(object sender, EventArgs e)
    {
      Answer(YesButton.CommandParameter?.ToString());
    }

    // A button result is authoritative: set the answer before closing, so the Closed
    // handler cannot overwrite it.
    void Answer(string result)
    {
      SendAnswerOnce(result);
      Close();
    }

    void SendAnswerOnce(string result)
    {
      if (_answered)
      {
        return;
      }
      _answered = true;

      LoggingService.WriteToLog("Dialogresult is " + result);
      MessageChannel.SendAnswer(result);
    }

    void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Escape)
      {
        return;
      }

      // Marks the key handled and only closes; the Closed handler then sends the cancel answer.
      e.Handled = true;
      Close();
    }

    /// Every close path ends here: clicked button, Escape, close button and a force
    /// close from above. A close nobody answered for counts as cancelled.
    void Window_Closed(object sender, EventArgs e)
    {
      // Runs after a button's Answer as well, but SendAnswerOnce makes it a no-op then, so a click
      // is never reported as cancelled.
      SendAnswerOnce(MessageChannel.CancelResult(_ownParameter));
      // Clears Box only if it still points at this window; a newer dialog may have replaced it,
      // and that reference must survive.
      if (ReferenceEquals(Box, this))
      {
        Box = null;
      }
    }

    void chkRememberDecision_CheckedChanged(object sender, EventArgs e)
    {
      rememberDecision = chkRememberDecision.IsChecked == true;

      // Unchecking only clears the flag; the lock-volume settings are pushed only when the box is
      // checked.
      if (rememberDecision == false)
      {
        return;
      }

      EraseDisk.SetCbLockVolume(rememberDecision);
      FreeSpaceWiping.SetCbLockVolume(rememberDecision);
    }
  }
}
