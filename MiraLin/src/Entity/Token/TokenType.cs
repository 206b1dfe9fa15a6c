/*
 * Holds one token kind, Email, whose underlying value is 0.
 */
namespace MiraLin.Entity.Token
{
    public enum TokenType
    {
        Email
    }
}
