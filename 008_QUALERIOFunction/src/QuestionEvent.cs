using System;

namespace QUALERIO.Function
{
    /// <summary>
    /// Delegate QuestionEvent
    /// </summary>
    public delegate void QuestionEvent(object sender, MessageChannel.QuestionEventArgs e);

}
