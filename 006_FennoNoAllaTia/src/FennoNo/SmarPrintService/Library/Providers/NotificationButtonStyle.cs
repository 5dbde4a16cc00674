/*
 * Button sets a notification can carry, or None.
 */
namespace FennoNo.SmarPrintService.Library.Providers
{
    public enum NotificationButtonStyle
    {
        None,
        BtnRetryCancel,
        BtnYesNo,
        BtnDismiss
    }
}
