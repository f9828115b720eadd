using System;

namespace MelsaRa.SafeErase.Function.Orchestration
{
    /// <summary>
    /// Delegate QuestionEvent
    /// </summary>
    public delegate void QuestionEvent(object sender, MessageChannel.QuestionEventArgs e);

}
