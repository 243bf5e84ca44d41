/*
 * Status levels that each status call pairs with its message text.
 */
namespace VmsClient.Application.Enums
{
    public enum StatusValue
    {
        Normal,
        Good,
        Warning,
        Error,
        Initialising
    }
}
