/*
 * Abstract hook whose subclasses decide whether a log should be sent.
 */
namespace CommonUI.Misc;


public abstract class AbstractLogSenderCallback
{
    private delegate bool CheckIfShouldSendLogDelegate();
    public abstract bool CheckIfShouldSendLog();
}
