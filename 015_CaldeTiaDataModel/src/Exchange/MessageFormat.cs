/*
 * Lists message body formats (plain text, HTML and RTF), numbered 0 to 2.
 */
namespace CaldeTia.DataModel.Exchange
{
    public enum MessageFormat
    {
        PlainText = 0,
        Html = 1,
        Rtf = 2
    }
}
