/*
 * Flag bits for notification parts. SimpleMessage equals Body (2), and MessageWithHeader equals
 * Header alone (1).
 */
namespace BELRORIA.Fit.Core.Models
{
    [System.Flags]
    public enum NotificationType
    {
        Header = 1,
        Body = 2,
        Footer = 4,
        SimpleMessage = Body,
        MessageWithHeader = Header,
        HeaderAndFooter = Header | Footer
    }
}
