namespace Translumo.Infrastructure
{
    /// <summary>
    /// Kind of a text shown in the chat window.
    /// </summary>
    public enum TextTypes
    {
        Regular,
        Status,
        Error
    }
}
