/*
 * Declares three message levels named Short, All and Off.
 */
namespace Ziplines
{
    public enum MessageLevel
    {
        Short,
        All,
        Off
    }
}
